/*
 * Data holder for the results of a PDF signing request.
 */
namespace sp_net_client.model
{
    class SignPdfResponse
    {
        public string pdfToSign;
        public string signature;
        public string certificate;
        public string requestId;
    }
}

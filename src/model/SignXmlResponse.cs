/*
 * Data holder for the results of an XML signing request.
 */
namespace sp_net_client.model
{
	class SignXmlResponse
    {
        public string xmlSignedInfo;
        public string signature;
        public string certificate;
        public string requestId;
    }
}

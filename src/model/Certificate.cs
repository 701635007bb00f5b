/*
 * Copies an X509Certificate2 into plain public fields for serialisation, with dates kept as
 * DateTime and the binary values turned into Base64 text.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace sp_net_client.model
{
    class Certificate
    {
        public string alias;
        public string name;
        /// <summary>
        /// Base64 of the SHA-1 hash that GetCertHash returns.
        /// </summary>
        public string certificateDigest;
        public DateTime validFrom;
        public DateTime validTo;
        public string issuerDn;
        public string subjectDn;
        public string serialHex;
        public string certificate;

        public Certificate(X509Certificate2 x509, bool includeCertificate)
        {
            alias = x509.FriendlyName;
            // name and subjectDn both hold the same Subject string.
            name = x509.Subject;
            subjectDn = x509.Subject;
            issuerDn = x509.Issuer;
            serialHex = x509.GetSerialNumberString();
            validFrom = x509.NotBefore;
            validTo = x509.NotAfter;
            certificateDigest = Convert.ToBase64String(x509.GetCertHash());
            if (includeCertificate)
            {
                // Wraps the DER bytes at 76 characters; certificate stays null when
                // includeCertificate is false.
                certificate = Convert.ToBase64String(x509.GetRawCertData(), Base64FormattingOptions.InsertLineBreaks);
            }
        }
    }
}

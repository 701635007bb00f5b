using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace sp_net_client
{
    class SignContext
    {
        public byte[] bytesToSign;
        public string signatureAlgorithm;
        public RSA csp;
        public X509Certificate2 certificate;
        public byte[] signatureBytes;
    }
}

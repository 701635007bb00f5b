using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QUAVAVAN.Podpis.Tests
{
    /// <summary>
    /// The program started from a link, in a WebSocket session with the server stand-in.
    /// </summary>
    [Collection("stand-in")]
    public class SessionTest : IDisposable
    {
        private readonly StandIn standIn;
        private readonly string room = "room" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Process client;

        public SessionTest(StandIn standIn)
        {
            this.standIn = standIn;
            client = standIn.startClient("quavavan-podpis://localhost:" + standIn.port + "/sp?roomId=" + room);
            standIn.subscribed(room);
        }

        public void Dispose()
        {
            if (!client.HasExited) client.Kill();
        }

        [Fact]
        public void serverConnectGetsClientConnect()
        {
            standIn.send(room, "{\"command\":\"SERVER_CONNECT\"}");
            standIn.answer(room, "CLIENT_CONNECT");
        }

        [Fact]
        public void listsCertificatesWithPrivateKey()
        {
            standIn.send(room, "{\"command\":\"LIST_CERTIFICATES\"}");
            JArray list = (JArray)standIn.answer(room, "CERTIFICATE_LIST")["payload"];
            Assert.Contains(list, certificate => (string)certificate["certificateDigest"] == standIn.digest);
        }

        [Fact]
        public void getsCertificate()
        {
            standIn.send(room, "{\"command\":\"GET_CERTIFICATE\",\"payload\":{\"certificateDigest\":\"" + standIn.digest + "\"}}");
            JObject payload = (JObject)standIn.answer(room, "CERTIFICATE")["payload"];
            Assert.Equal(standIn.certificate.RawData, Convert.FromBase64String((string)payload["certificate"]));
        }

        [Fact]
        public void signsXmlWithSha1ByDefaultAndSha256OnRequest()
        {
            string signedInfo = "<SignedInfo>podpis čšž</SignedInfo>";
            standIn.send(room, "{\"command\":\"SIGN_XML\",\"payload\":{\"certificateDigest\":\"" + standIn.digest + "\",\"xmlSignedInfo\":\"" + signedInfo + "\"}}");
            JObject payload = (JObject)standIn.answer(room, "SIGN_XML_RESPONSE")["payload"];
            standIn.verify(payload, Encoding.UTF8.GetBytes(signedInfo), HashAlgorithmName.SHA1);
            Assert.Equal(signedInfo, (string)payload["xmlSignedInfo"]);

            standIn.send(room, "{\"command\":\"SIGN_XML\",\"payload\":{\"certificateDigest\":\"" + standIn.digest + "\",\"xmlSignedInfo\":\"" + signedInfo + "\",\"signatureAlgorithm\":\"SHA256withRSA\"}}");
            standIn.verify((JObject)standIn.answer(room, "SIGN_XML_RESPONSE")["payload"], Encoding.UTF8.GetBytes(signedInfo), HashAlgorithmName.SHA256);
        }

        [Fact]
        public void signsPdf()
        {
            byte[] bytesToSign = { 1, 2, 3, 200, 0, 7 };
            standIn.send(room, "{\"command\":\"SIGN_PDF\",\"requestId\":\"req-7\",\"payload\":{\"certificateDigest\":\"" + standIn.digest + "\",\"bytesToSign\":\"" + Convert.ToBase64String(bytesToSign) + "\",\"pdfToSign\":\"pdf-1\",\"signatureAlgorithm\":\"SHA256withRSA\"}}");
            JObject payload = (JObject)standIn.answer(room, "SIGN_PDF_RESPONSE")["payload"];
            standIn.verify(payload, bytesToSign, HashAlgorithmName.SHA256);
            Assert.Equal("pdf-1", (string)payload["pdfToSign"]);
            Assert.Equal("req-7", (string)payload["requestId"]);
        }

        [Fact]
        public void sendsDiagnostics()
        {
            standIn.send(room, "{\"command\":\"GET_DIAGNOSTICS\"}");
            JObject payload = (JObject)standIn.answer(room, "DIAGNOSTICS")["payload"];
            Assert.Equal(Environment.OSVersion.Platform.ToString(), (string)payload["osName"]);
            Assert.Equal("x64", (string)payload["osArch"]);
            // the program's environment holds the user's paths (AppData): none goes to the server
            Assert.Null(payload["systemEnvironment"]["AppData"]);
            Assert.Null(payload["systemEnvironment"]["MONO_IOMAP"]);
        }

        [Theory]
        [InlineData("TERMINATE_CLIENT")]
        [InlineData("SERVER_DISCONNECT")]
        public void endsWithExitCodeZero(string command)
        {
            standIn.send(room, "{\"command\":\"" + command + "\"}");
            Assert.True(client.WaitForExit(30000));
            Assert.Equal(0, client.ExitCode);
        }
    }
}

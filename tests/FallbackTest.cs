using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QUAVAVAN.Podpis.Tests
{
    [Collection("stand-in")]
    public class FallbackTest
    {
        private readonly StandIn standIn;

        public FallbackTest(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void answersThroughTheProxyInFallbackMode()
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(StandIn.Root, "stubs", "proxy", "proxy.py"));
            info.EnvironmentVariables["PODPIS_PROXY_PORT"] = (standIn.port + 500).ToString();
            BlockingCollection<string> proxyLines = new BlockingCollection<string>();
            using (Process proxy = StandIn.launch(info, proxyLines, 30))
            {
                // Mono never sends loopback names through a proxy: podpis.test reaches the stand-in through it
                Process client = standIn.startClient("quavavan-podpis://podpis.test:" + standIn.port + "/sp?roomId=fallback", "http://127.0.0.1:" + (standIn.port + 500));
                try
                {
                    standIn.subscribed("fallback");
                    standIn.send("fallback", "{\"command\":\"SERVER_CONNECT\"}");
                    standIn.answer("fallback", "CLIENT_CONNECT");
                    standIn.send("fallback", "{\"command\":\"LIST_CERTIFICATES\"}");
                    Assert.Contains(standIn.digest, standIn.answer("fallback", "CERTIFICATE_LIST").ToString());
                    standIn.send("fallback", "{\"command\":\"SIGN_XML\",\"payload\":{\"certificateDigest\":\"" + standIn.digest + "\",\"xmlSignedInfo\":\"<SignedInfo/>\"}}");
                    standIn.verify((JObject)standIn.answer("fallback", "SIGN_XML_RESPONSE")["payload"], Encoding.UTF8.GetBytes("<SignedInfo/>"), HashAlgorithmName.SHA1);
                    Assert.StartsWith("CONNECT podpis.test:", StandIn.waitFor(proxyLines, "CONNECT", 1));
                    // with no command pending the program polls every 6 s, each poll on the connection of the one before
                    Thread.Sleep(1000);
                    while (proxyLines.TryTake(out _)) { }
                    Assert.Throws<TimeoutException>(() => StandIn.waitFor(proxyLines, "CONNECT", 8));
                    standIn.send("fallback", "{\"command\":\"TERMINATE_CLIENT\"}");
                    Assert.True(client.WaitForExit(30000));
                    Assert.Equal(0, client.ExitCode);
                }
                finally
                {
                    if (!client.HasExited) client.Kill();
                    proxy.Kill();
                }
            }
        }
    }
}

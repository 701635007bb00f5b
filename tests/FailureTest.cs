using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using sp_net_client;
using sp_net_client.sp;
using Xunit;

namespace QUAVAVAN.Podpis.Tests
{
    [Collection("stand-in")]
    public class FailureTest
    {
        private readonly StandIn standIn;

        public FailureTest(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void unknownCertificateShowsWarningAndZapriKeepsSession()
        {
            SpClient spClient = new SpClient();
            spClient.open("localhost:" + standIn.port + "/sp", "/sp", "warning");
            try
            {
                standIn.subscribed("warning");
                standIn.send("warning", "{\"command\":\"GET_CERTIFICATE\",\"payload\":{\"certificateDigest\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAA=\"}}");
                Button[] buttons = null;
                for (int i = 0; i < 300 && !(buttons != null && buttons.Length == 2 && buttons[1].Text == "Zapri"); i++)
                {
                    Thread.Sleep(100);
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "QUAVAVAN.Podpis");
                    buttons = box?.Controls.OfType<Button>().OrderBy(button => button.Left).ToArray();
                }
                Assert.Equal(new[] { "Navodila", "Zapri" }, buttons.Select(button => button.Text));
                buttons[1].BeginInvoke((Action)(() => buttons[1].PerformClick()));

                standIn.send("warning", "{\"command\":\"LIST_CERTIFICATES\"}");
                standIn.answer("warning", "CERTIFICATE_LIST");
            }
            finally
            {
                // the test runner must not end on the closed socket: the program's handlers go first
                SpSocket socket = (SpSocket)typeof(SpClient).GetField("spSocket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(spClient);
                socket.Closed -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), spClient, typeof(SpClient).GetMethod("closedCallback", BindingFlags.NonPublic | BindingFlags.Instance));
                socket.Error -= (EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>), spClient, typeof(SpClient).GetMethod("errorCallback", BindingFlags.NonPublic | BindingFlags.Instance));
                socket.Close();
            }
        }

        [Fact]
        public void stoppedServerShowsErrorAndNoExitsWithOne()
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            int port = standIn.start(lines);
            using (System.Diagnostics.Process client = standIn.startClient("quavavan-podpis://localhost:" + port + "/sp?roomId=stopped"))
            {
                standIn.subscribed("stopped", lines);
                standIn.stop(port);
                standIn.run("xdotool search --sync --name '^QUAVAVAN.Podpis error$' key --window %1 Return");
                Assert.True(client.WaitForExit(30000));
                Assert.Equal(1, client.ExitCode);
                Assert.Contains("FATAL APPLICATION ERROR: Network connection to server closed", File.ReadAllText(Path.Combine(standIn.programHome, "QUAVAVAN.Podpis.log")));
            }
        }
    }
}

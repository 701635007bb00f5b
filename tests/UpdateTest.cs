using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QUAVAVAN.Podpis.Tests
{
    [Collection("stand-in")]
    public class UpdateTest
    {
        private readonly StandIn standIn;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public UpdateTest(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void newerVersionDownloadsAndStartsInstallerOnOk()
        {
            int port = standIn.start(lines, "9.9.9.9");
            string link = "quavavan-podpis://localhost:" + port + "/sp?roomId=update";
            string windowsHome = standIn.appData + "\\OBNETIA\\QUAVAVAN.Podpis\\";
            try
            {
                Process client = standIn.startClient(link);
                // This presses Return on the update dialog to accept it. Without it the client
                // waits and the 30-second exit check fails.
                standIn.run("xdotool search --sync --name '^QUAVAVAN.Podpis update$' key --window %1 Return");
                Assert.True(client.WaitForExit(30000));
                Assert.Equal(0, client.ExitCode);
                Assert.Equal(link, File.ReadAllText(Path.Combine(standIn.programHome, "update.txt")));
                Assert.Equal("stand-in installation package QUAVAVAN.Podpis-9.9.9.9.msi", File.ReadAllText(Path.Combine(standIn.programHome, "QUAVAVAN.Podpis-9.9.9.9.msi")));
                // The installer command uses Windows-style paths under appData, not programHome,
                // and ends with a newline.
                Assert.Equal("/i " + windowsHome + "QUAVAVAN.Podpis-9.9.9.9.msi /quiet /l* " + windowsHome + "update.log\n", File.ReadAllText(Path.Combine(standIn.home, "msiexec.log")));
            }
            finally
            {
                // A leftover update.txt would make the next client start relaunch with this link.
                File.Delete(Path.Combine(standIn.programHome, "update.txt"));
                standIn.stop(port);
            }
        }

        [Fact]
        public void sameVersionOpensSession()
        {
            int port = standIn.start(lines, "1.0.0.0");
            using (Process client = standIn.startClient("quavavan-podpis://localhost:" + port + "/sp?roomId=current"))
            {
                standIn.subscribed("current", lines);
                client.Kill();
                Assert.Contains("Latest QUAVAVAN.Podpis version:  1.0.0.0", File.ReadAllText(Path.Combine(standIn.programHome, "QUAVAVAN.Podpis.log")));
            }
            standIn.stop(port);
        }

        [Fact]
        public void updateFileRelaunchesWithSavedLink()
        {
            // When update.txt exists, a client started without a link relaunches with the saved
            // link and deletes the file.
            File.WriteAllText(Path.Combine(standIn.programHome, "update.txt"), "quavavan-podpis://localhost:" + standIn.port + "/sp?roomId=relaunch");
            using (Process client = standIn.startClient(null))
            {
                Assert.True(client.WaitForExit(30000));
                Assert.Equal(0, client.ExitCode);
            }
            Assert.False(File.Exists(Path.Combine(standIn.programHome, "update.txt")));
            standIn.subscribed("relaunch");
            // The relaunched client has no process handle here, so it is stopped through the
            // server.
            standIn.send("relaunch", "{\"command\":\"TERMINATE_CLIENT\"}");
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using sp_net_client;
using Xunit;

namespace QUAVAVAN.Podpis.Tests
{
    /// <summary>
    /// The server stand-in (stubs/server/start.sh) on a port of its own, a test certificate with its key in Mono's
    /// CurrentUser My store, and the program started as a child process; all in a folder of the tests' own.
    /// </summary>
    public class StandIn : IDisposable
    {
        public static readonly string Root = findRoot();
        public readonly string home = Path.Combine(Path.GetTempPath(), "quavavan-podpis-tests-" + Process.GetCurrentProcess().Id);
        public readonly X509Certificate2 certificate;
        public readonly string digest;
        public readonly string appData;
        public readonly string programHome;
        public readonly int port;
        private readonly Dictionary<int, Process> servers = new Dictionary<int, Process>();
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();
        private static int nextPort = 18443 + Process.GetCurrentProcess().Id % 1000;

        public StandIn()
        {
            appData = Path.Combine(home, "appdata");
            programHome = Directory.CreateDirectory(Path.Combine(appData, "OBNETIA", "QUAVAVAN.Podpis")).FullName;
            // Mono reads its certificate stores and trust from here, in this process and in the program's
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            RSAParameters key;
            do
            {
                run("openssl req -x509 -newkey rsa:2048 -nodes -keyout user.key -out user.pem -days 30 -subj '/CN=Podpis Test User'"
                    + " && openssl x509 -in user.pem -outform DER -out user.cer"
                    + " && openssl pkcs12 -export -in user.pem -inkey user.key -out user.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                key = ((RSA)new X509Certificate2(Path.Combine(home, "user.pfx"), "test").PrivateKey).ExportParameters(true);
            }
            // Mono hands a store's private key to its TLS library as DER integers padded to full length, and that library
            // refuses a needless leading zero byte: the certificate would have no private key, so such a key is made again
            while (new[] { key.D, key.DP, key.DQ, key.InverseQ }.Any(parameter => parameter[0] == 0 && parameter[1] < 0x80));
            run("certmgr -add -c My user.cer && certmgr -importKey -c -p test My user.pfx");
            certificate = new X509Certificate2(Path.Combine(home, "user.cer"));
            digest = Convert.ToBase64String(certificate.GetCertHash());
            port = start(output);
        }

        /// <summary>
        /// Starts a stand-in server and returns its port; its output lines go to lines.
        /// </summary>
        public int start(BlockingCollection<string> lines, string latestVersion = null)
        {
            int port = Interlocked.Increment(ref nextPort);
            ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(Root, "stubs", "server", "start.sh"));
            cleanEnvironment(info);
            info.EnvironmentVariables["PODPIS_PORT"] = port.ToString();
            info.EnvironmentVariables["PODPIS_STANDIN_HOME"] = Path.Combine(home, "standin");
            if (latestVersion != null) info.EnvironmentVariables["PODPIS_LATEST"] = latestVersion;
            servers[port] = launch(info, lines, 180);
            return port;
        }

        /// <summary>
        /// Starts a stand-in host and waits until it says that it is listening; its output lines go to lines.
        /// </summary>
        public static Process launch(ProcessStartInfo info, BlockingCollection<string> lines, int seconds)
        {
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            Process host = Process.Start(info);
            host.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            host.BeginOutputReadLine();
            waitFor(lines, "listening", seconds);
            return host;
        }

        public Process startClient(string link, string proxy = null)
        {
            // the program as its own build left it, with its exe.config
            string exe = Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location).Replace(Path.Combine(Root, "tests"), Path.Combine(Root, "src")), "QUAVAVAN.Podpis.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", link == null ? exe : exe + " '" + link + "'");
            info.UseShellExecute = false;
            cleanEnvironment(info);
            info.EnvironmentVariables["AppData"] = appData;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "msiexec") + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["MSIEXEC_LOG"] = Path.Combine(home, "msiexec.log");
            if (proxy != null)
            {
                info.EnvironmentVariables["http_proxy"] = proxy;
                info.EnvironmentVariables["https_proxy"] = proxy;
            }
            return Process.Start(info);
        }

        /// <summary>
        /// Sends a command's JSON to a room through the stand-in, as the web application would.
        /// </summary>
        public void send(string room, string json)
        {
            using (HttpClient client = new HttpClient())
            {
                client.PostAsync("https://localhost:" + port + "/sp/command/" + room, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// The JSON that the stand-in printed next for the room with the given command.
        /// </summary>
        public JObject answer(string room, string command)
        {
            return JObject.Parse(waitFor(output, room + ": {\"command\":\"" + command + "\"", 30).Substring(room.Length + 2));
        }

        public void subscribed(string room, BlockingCollection<string> lines = null)
        {
            waitFor(lines ?? output, room + " subscribed", 60);
        }

        public static string waitFor(BlockingCollection<string> lines, string text, int seconds)
        {
            string line;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (lines.TryTake(out line, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            {
                if (line.Contains(text)) return line;
            }
            throw new TimeoutException("Stand-in printed no line with " + text);
        }

        public void verify(JObject payload, byte[] data, HashAlgorithmName hash)
        {
            Assert.True(certificate.GetRSAPublicKey().VerifyData(data, Convert.FromBase64String((string)payload["signature"]), hash, RSASignaturePadding.Pkcs1));
            Assert.Equal(Convert.ToBase64String(certificate.RawData), (string)payload["certificate"]);
        }

        public void stop(int port)
        {
            run("pkill -9 -P " + servers[port].Id + "; kill " + servers[port].Id + "; true");
        }

        public void Dispose()
        {
            foreach (int server in servers.Keys) stop(server);
            Directory.Delete(home, true);
        }

        public void run(string command)
        {
            ProcessStartInfo info = new ProcessStartInfo("bash", "-c \"(" + command.Replace("\"", "\\\"") + ") >> run.log 2>&1\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = home;
            Process.Start(info).WaitForExit();
        }

        private static void cleanEnvironment(ProcessStartInfo info)
        {
            // the test runner's MSBuild settings would steer the stand-in's own build
            foreach (string name in info.EnvironmentVariables.Keys.Cast<string>().Where(n => n.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                info.EnvironmentVariables.Remove(name);
            }
        }

        private static string findRoot()
        {
            string folder = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
            while (!File.Exists(Path.Combine(folder, "stubs", "server", "start.sh"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }
}

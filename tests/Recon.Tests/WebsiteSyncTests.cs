using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Recon.Tests
{
    public class WebsiteSyncTests : IDisposable
    {
        readonly Process site;
        readonly string origin, code;

        public WebsiteSyncTests()
        {
            // Binding port 0 takes a free port, which is released at once for the stub site.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            site = Support.Start("python3", "\"" + Path.Combine(Support.Repo, "stubs", "website.py") + "\" --player RECON_TEST --http-port " + port);
            // The first output line ends with the pairing code after its last space. The second
            // line is read and ignored.
            string line = site.StandardOutput.ReadLine();
            code = line.Substring(line.LastIndexOf(' ') + 1);
            site.StandardOutput.ReadLine();
            origin = "http://127.0.0.1:" + port;
        }

        public void Dispose() { site.Kill(); site.Dispose(); }

        static string Record(string id) { return "{\"id\":\"" + id + "\",\"kind\":\"scoreboard\",\"stats\":{\"Kills\":3,\"Deaths\":1}}"; }

        [Fact]
        public async Task PairUploadAndRefusals()
        {
            using (var transport = new SyncTransport())
            {
                var pairing = await transport.Post(origin, "/api/companion/pair", Store.Json().Serialize(new { code }), null, true);
                Assert.Equal(1, pairing.protocol);
                Assert.Equal("RECON_TEST", pairing.player_name);
                Assert.Matches("^[a-f0-9]{32}$", pairing.device_id);

                string batch = "{\"protocol\":1,\"records\":[" + Record("a1") + "," + Record("a2") + "]}";
                var ack = await transport.Post(origin, "/api/companion/observations", batch, pairing.token, true);
                Assert.True(ack.ok);
                Assert.Equal(new[] { "a1", "a2" }, ack.acknowledged);

                // A pairing code works only once; reusing it gives 400.
                var reused = await Assert.ThrowsAsync<SyncFailure>(() => transport.Post(origin, "/api/companion/pair", Store.Json().Serialize(new { code }), null, true));
                Assert.Equal(400, reused.Status);
                // An unknown token gives 401.
                var stranger = await Assert.ThrowsAsync<SyncFailure>(() => transport.Post(origin, "/api/companion/observations", batch, "wrong-token", true));
                Assert.Equal(401, stranger.Status);
            }
        }

        [Fact]
        public async Task PairStdinWritesThePairingTheProgramReads()
        {
            SyncReply pairing;
            using (var transport = new SyncTransport())
                pairing = await transport.Post(origin, "/api/companion/pair", Store.Json().Serialize(new { code }), null, true);
            // The data folder and standard input are redirected and restored, because the program
            // reads both.
            string home = Support.TempDir(), before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            TextReader input = Console.In;
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
                Console.SetIn(new StringReader(Store.Json().Serialize(pairing)));
                Assert.Equal(0, Program.Main(new[] { "--pair-stdin" }));
            }
            finally { Console.SetIn(input); Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
            string saved = File.ReadAllText(Path.Combine(home, "WardogsReconCompanion", "website-sync.json"));
            var state = Store.Json().Deserialize<WebsiteSyncState>(saved);
            // The token is stored only in protected form and must unprotect to the original.
            Assert.DoesNotContain(pairing.token, saved);
            Assert.Equal(pairing.token, SyncProtection.Unprotect(state.ProtectedToken));
            // Pairing through standard input saves the device but does not turn syncing on.
            Assert.False(state.Enabled);
            Assert.Equal(pairing.device_id, state.DeviceId);
        }
    }
}

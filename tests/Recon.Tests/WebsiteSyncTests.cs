using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Recon.Tests
{
    public class WebsiteSyncTests : IDisposable
    {
        readonly Process site;
        readonly string origin, code;

        public WebsiteSyncTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            site = Support.Start("python3", "\"" + Path.Combine(Support.Repo, "stubs", "website.py") + "\" --player RECON_TEST --http-port " + port);
            string line = site.StandardOutput.ReadLine();
            code = line.Substring(line.LastIndexOf(' ') + 1);
            site.StandardOutput.ReadLine();
            origin = "http://127.0.0.1:" + port;
        }

        public void Dispose() { site.Kill(); site.Dispose(); }

        static string Record(string id) { return "{\"id\":\"" + id + "\",\"kind\":\"scoreboard\",\"stats\":{\"Kills\":3,\"Deaths\":1}}"; }

        [Fact]
        public void PairUploadAndRefusals()
        {
            using (var transport = new SyncTransport())
            {
                var pairing = transport.Post(origin, "/api/companion/pair", Store.Json().Serialize(new { code }), null, true).Result;
                Assert.Equal(1, pairing.protocol);
                Assert.Equal("RECON_TEST", pairing.player_name);
                Assert.Matches("^[a-f0-9]{32}$", pairing.device_id);

                string batch = "{\"protocol\":1,\"records\":[" + Record("a1") + "," + Record("a2") + "]}";
                var ack = transport.Post(origin, "/api/companion/observations", batch, pairing.token, true).Result;
                Assert.True(ack.ok);
                Assert.Equal(new[] { "a1", "a2" }, ack.acknowledged);

                var reused = Assert.IsType<SyncFailure>(Assert.Throws<AggregateException>(() => transport.Post(origin, "/api/companion/pair", Store.Json().Serialize(new { code }), null, true).Wait()).InnerException);
                Assert.Equal(400, reused.Status);
                var stranger = Assert.IsType<SyncFailure>(Assert.Throws<AggregateException>(() => transport.Post(origin, "/api/companion/observations", batch, "wrong-token", true).Wait()).InnerException);
                Assert.Equal(401, stranger.Status);
            }
        }

        [Fact]
        public void PairStdinWritesThePairingTheProgramReads()
        {
            SyncReply pairing;
            using (var transport = new SyncTransport())
                pairing = transport.Post(origin, "/api/companion/pair", Store.Json().Serialize(new { code }), null, true).Result;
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
            Assert.DoesNotContain(pairing.token, saved);
            Assert.Equal(pairing.token, SyncProtection.Unprotect(state.ProtectedToken));
            Assert.False(state.Enabled);
            Assert.Equal(pairing.device_id, state.DeviceId);
        }
    }
}

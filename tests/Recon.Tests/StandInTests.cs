using System.IO;
using Xunit;

namespace Recon.Tests
{
    public class StandInTests
    {
        [Fact]
        public void SyntheticCaptureTestPassesThroughTheStartScript()
        {
            string report = Path.Combine(Support.TempDir(), "live-smoke.txt");
            using (var p = Support.Start("bash", "\"" + Path.Combine(Support.Repo, "stubs", "run") + "\" smoke \"" + report + "\""))
            {
                // The start script is given up to three minutes.
                Assert.True(p.WaitForExit(180000), "synthetic capture test did not finish");
                // The report file is preferred; standard error is the fallback when no report was
                // written.
                string text = File.Exists(report) ? File.ReadAllText(report) : p.StandardError.ReadToEnd();
                Assert.True(p.ExitCode == 0, text);
                Assert.Contains("PASS: persistent memory OCR reads sample 24 kills and 8 deaths", text);
                Assert.Contains("PASS: WGC captures synthetic window", text);
                Assert.Contains("PASS: automatic captured-window OCR reads 24 kills and 8 deaths", text);
            }
        }

        // The call ReadOcr makes: Ocr.ps1 with the sample and the output path.
        static OcrResult ReadSample()
        {
            string output = Path.Combine(Support.TempDir(), "ocr.json");
            string sample = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "samples", "SAMPLE-scoreboard.png");
            using (var p = Support.Start(Path.Combine(Support.Repo, "stubs", "powershell.py"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "src", "Ocr.ps1") + "\" -ImagePath \"" + sample + "\" -OutputPath \"" + output + "\""))
                Assert.True(p.WaitForExit(45000) && p.ExitCode == 0, p.StandardError.ReadToEnd());
            return Store.Json().Deserialize<OcrResult>(File.ReadAllText(output));
        }

        [Fact]
        public void TextReaderSuggestsThePlayersRowOfTheSample()
        {
            var ocr = ReadSample();
            var stats = Util.Suggest(ocr, "RECON_TEST");
            Assert.Equal(24, stats["Kills"]);
            Assert.Equal(8, stats["Deaths"]);
            Assert.Equal(3200, stats["Score"]);
            // A prefix of the player name gives no suggestion.
            Assert.Empty(Util.Suggest(ocr, "RECON"));
        }

        [Fact]
        public void FixtureTestReadsTheBoardOfAWorkerReply()
        {
            string dir = Support.TempDir(), reply = Path.Combine(dir, "reply.json"), output = Path.Combine(dir, "out.json");
            File.WriteAllText(reply, Store.Json().Serialize(new LiveReply { Ok = true, Width = 1000, Board = ReadSample() }));
            Assert.Equal(0, Program.Main(new[] { "--fixture-test", reply, "RECON_TEST", output }));
            Assert.Contains("\"Board\":{\"Kills\":24,\"Deaths\":8", File.ReadAllText(output));
            // Without an output path the fixture test exits with 5.
            Assert.Equal(5, Program.Main(new[] { "--fixture-test", reply, "RECON_TEST" }));
        }
    }
}

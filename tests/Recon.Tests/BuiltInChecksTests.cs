using System;
using System.IO;
using Xunit;

namespace Recon.Tests
{
    public class BuiltInChecksTests
    {
        /// <summary>
        /// The check writes its findings to the report file, and that text becomes the failure
        /// message.
        /// </summary>
        static void Passes(Func<string, int> run)
        {
            string report = Path.GetTempFileName();
            int code = run(report);
            Assert.True(code == 0, File.ReadAllText(report));
        }

        /// <summary>
        /// The self-test takes command-line arguments rather than a bare report path.
        /// </summary>
        [Fact] public void SelfTest() { Passes(report => Recon.SelfTest.Run(new[] { "--self-test", "--report", report })); }
        [Fact] public void SyncChecks() { Passes(Recon.SyncChecks.Run); }
        [Fact] public void RowChecks() { Passes(Recon.RowChecks.Run); }
        [Fact] public void SmoothChecks() { Passes(Recon.SmoothChecks.Run); }
        [Fact] public void LiveChecks() { Passes(Recon.LiveChecks.Run); }
        [Fact] public void FeedChecks() { Passes(Recon.FeedChecks.Run); }

        [Fact]
        public void MainWindowBuildsOnAFreshDataFolder()
        {
            string png = Path.Combine(Path.GetTempPath(), "recon-ui-" + Guid.NewGuid().ToString("N") + ".png");
            Assert.Equal(0, Recon.LiveChecks.Render(png));
            Assert.True(new FileInfo(png).Length > 0);
        }
    }
}

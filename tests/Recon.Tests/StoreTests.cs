using System.IO;
using Xunit;

namespace Recon.Tests
{
    public class StoreTests
    {
        [Fact]
        public void UnreadableStateIsPreservedOrRecoveredFromTheBackup()
        {
            string dir = Support.TempDir(), state = Path.Combine(dir, "state.json");
            File.WriteAllText(state, "{broken");
            // A broken state file makes the constructor throw. The file is left as it was and one
            // corrupt-* copy is written beside it.
            Assert.Throws<InvalidDataException>(() => new Store(dir));
            Assert.Equal("{broken", File.ReadAllText(state));
            Assert.Single(Directory.GetFiles(dir, "state.json.corrupt-*"));

            // Once a readable backup exists, loading recovers from it and sets a warning.
            File.WriteAllText(state + ".bak", Store.Json().Serialize(new State { Matches = { new MatchRecord { Id = "kept", Kills = 3 } } }));
            var recovered = new Store(dir);
            Assert.StartsWith("Recovered the previous backup.", recovered.RecoveryWarning);
            Assert.Equal("kept", recovered.Data.Matches[0].Id);
        }
    }
}

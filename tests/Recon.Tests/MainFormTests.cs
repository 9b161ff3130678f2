using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Recon.Tests
{
    // Drives the main window's own methods on a fresh data folder (under Xvfb).
    public class MainFormTests
    {
        /// <summary>
        /// These helpers reach the form's private fields and methods by reflection, so a rename
        /// breaks them at run time.
        /// </summary>
        static object Get(object o, string name) { return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }
        static void Set(object o, string name, object value) { typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value); }
        static void Call(object o, string name) { typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(o, null); }

        static void Game(string verb)
        {
            using (var p = Support.Start("bash", "\"" + Path.Combine(Support.Repo, "stubs", "game") + "\" " + verb)) p.WaitForExit();
            // This waits up to 5 seconds for the stub game's state to be observed.
            for (int i = 0; i < 50 && Util.GameRunning() != (verb == "start"); i++) System.Threading.Thread.Sleep(100);
        }

        [Fact]
        public void SessionRunsWhileArmedAndEndsTwoTicksAfterTheGameIsGone()
        {
            var store = new Store(Support.TempDir());
            using (var form = new MainForm(store, false))
            {
                Set(form, "armed", true);
                try
                {
                    Game("start");
                    // Two ticks while armed with the game running give exactly one open session.
                    Call(form, "Tick");
                    Call(form, "Tick");
                    Assert.Single(store.Data.Sessions);
                    Assert.Null(store.Data.Sessions[0].EndedUtc);
                }
                finally { Game("stop"); }
                // One tick without the game keeps the session open; the second ends it.
                Call(form, "Tick");
                Assert.Null(store.Data.Sessions[0].EndedUtc);
                Call(form, "Tick");
                Assert.Equal("Game closed (observed)", store.Data.Sessions[0].EndReason);
                // The end time is the last moment the game was seen, not the moment of the closing
                // tick.
                Assert.Equal(store.Data.Sessions[0].LastSeenUtc, store.Data.Sessions[0].EndedUtc);
            }
        }

        [Fact]
        public void FeedEventsQueueForUploadWithTheirKillerAndVictim()
        {
            var store = new Store(Support.TempDir());
            store.Data.Settings.PlayerName = "RECON_TEST";
            using (var form = new MainForm(store, false))
            {
                var website = (WebsiteSyncState)Get(form, "website");
                website.Enabled = true; website.IncludeFeed = true; website.PlayerName = "RECON_TEST"; website.SinceUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o");
                var live = (LiveData)Get(form, "live");
                var tracks = new FeedTrackSet();
                var kill = FeedReader.Classify("RECON_TEST", "Other Player", "RECON_TEST", .2, "");
                // A line counts only on its second frame, so two updates one second apart produce
                // the event.
                tracks.Update(new[] { kill }.ToList(), DateTime.UtcNow);
                live.Feed.AddRange(tracks.Update(new[] { kill }.ToList(), DateTime.UtcNow.AddSeconds(1)));
                Call(form, "QueueForSync");
                // Queueing twice still leaves a single pending record.
                Call(form, "QueueForSync");
                var queued = Store.Json().Deserialize<UploadRecord>(website.Pending.Single());
                Assert.Equal("feed_estimate", queued.kind);
                Assert.Equal("RECON_TEST", queued.@event.killer);
                Assert.Equal("Other Player", queued.@event.victim);
            }
        }
    }
}

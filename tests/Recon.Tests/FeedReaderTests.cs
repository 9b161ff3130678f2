using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Recon.Tests
{
    public class FeedReaderTests
    {
        // Killer, victim and whether an icon stands between them, as drawn from the top.
        static readonly string[][] Lines = { new[] { "Marlowick", "Other Player", "icon" }, new[] { "Someone", "Marlowick", "" }, new[] { "Kestrel", "Duskrocket", "" } };

        static Bitmap DrawFeed()
        {
            // The default feed area of a 2560x1440 screen: 1024x288 pixels.
            var bmp = new Bitmap(1024, 288);
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("DejaVu Sans", 20, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(30, 40, 30));
                for (int i = 0; i < Lines.Length; i++)
                {
                    // Lines are 50 px apart, which is far more than the 3-row limit, so each line
                    // forms its own band.
                    int y = 20 + i * 50;
                    float x = 10 + g.MeasureString(Lines[i][0], font).Width;
                    g.DrawString(Lines[i][0], font, Brushes.White, 10, y);
                    // The icon sits 30 px after the killer and is 30 px wide, and the victim
                    // starts at +90. Both 30 px gaps are wider than 0.7 of the text height, and
                    // the icon is narrower than 2.5 heights.
                    if (Lines[i][2] == "icon") g.FillRectangle(Brushes.White, x + 30, y + 4, 30, 14);
                    g.DrawString(Lines[i][1], font, Brushes.White, x + 90, y);
                }
                // Three names with two equal wide gaps: no single separator, so the line is skipped.
                g.DrawString("Alpha", font, Brushes.White, 10, 220);
                g.DrawString("Bravo Charlie Delta", font, Brushes.White, 160, 220);
                g.DrawString("Echo", font, Brushes.White, 500, 220);
            }
            return bmp;
        }

        // The text reader's words for the canvas: each tile's name, the killer of the first line cut
        // at its edges in the as-found tile and whole in the enhanced one.
        static OcrResult CanvasWords(FeedPlan plan)
        {
            var ocr = new OcrResult { Ok = true };
            foreach (var t in plan.Tiles)
            {
                string text = Lines[t.Index][t.Side.StartsWith("Killer") ? 0 : 1];
                if (t.Index == 0 && t.Side == "Killer") text = "arlowic";
                // The box midpoint, Top + 40, falls inside its 80 px tile.
                ocr.Words.Add(new Word { Text = text, X = 24, Y = t.Top + 20, W = 200, H = 40 });
            }
            return ocr;
        }

        [Fact]
        public void DrawnFeedGivesThePlayersKillAndDeath()
        {
            using (var bmp = DrawFeed())
            {
                // .4*2560 = 1024 and .2*1440 = 288 match the bitmap, so scale is 1.
                var area = new ReadArea(.008, .43, .4, .2);
                var plan = FeedReader.Prepare(bmp, area, 2560, 1440);
                Assert.True(plan.Ready, plan.Status);
                Assert.Equal(3, plan.Lines.Count);
                Assert.Equal(new[] { "icon", "", "" }, plan.Lines.Select(l => l.Icon));
                // Three lines times four tiles give 12.
                Assert.Equal(12, plan.Tiles.Count);
                Assert.True(plan.ImageBytes.Length > 0 && plan.Height <= 2600);

                var read = FeedReader.Parse(plan, CanvasWords(plan), "Marlowick");
                Assert.Equal(3, read.VisibleRows);
                Assert.Equal(new[] { "Possible kill", "Possible death", "Other" }, read.Entries.Select(e => e.Kind));
                // The cut as-found read "arlowic" is restored from the enhanced tile by
                // SelectName.
                Assert.Equal("Marlowick", read.Entries[0].Killer);
                Assert.Equal(new[] { true, true, false }, read.Entries.Select(e => e.Relevant && !e.Ambiguous));

                var tracks = new FeedTrackSet();
                var at = DateTime.UtcNow;
                // The first frame only opens tracks. The same lines one second later are then
                // counted.
                Assert.Empty(tracks.Update(read.Entries, at));
                var events = tracks.Update(FeedReader.Parse(plan, CanvasWords(plan), "Marlowick").Entries, at.AddSeconds(1));
                Assert.Equal(new[] { "Possible kill", "Possible death" }, events.Select(e => e.Kind));
                Assert.All(events, e => Assert.Equal("0.3.0", e.ReaderVersion));
                Assert.Equal("Other Player", events[0].Victim);
            }
        }

        [Fact]
        public void FeedWithoutReaderResultOrPlanGivesNoEntries()
        {
            using (var bmp = DrawFeed())
            {
                var plan = FeedReader.Prepare(bmp, new ReadArea(.008, .43, .4, .2), 2560, 1440);
                var failed = FeedReader.Parse(plan, new OcrResult { Ok = false, Error = "no reader" }, "Marlowick");
                Assert.Empty(failed.Entries);
                Assert.Equal(3, failed.VisibleRows);
                // An area reaching past the screen edge gives a plan that is not ready.
                Assert.False(FeedReader.Prepare(bmp, new ReadArea(.9, .9, .5, .5), 2560, 1440).Ready);
                Assert.Empty(FeedReader.Parse(FeedReader.Prepare(null, null, 0, 0), new OcrResult { Ok = true }, "Marlowick").Entries);
            }
        }
    }
}

/*
 * Runs a self-test of the feed-reading logic and writes a line-per-check report to the given path,
 * returning 0 if every check passes and 1 on the first failure. The checks cover frame preparation
 * on a blank image, classifying an entry against the player's own name, choosing between an
 * original and an enhanced name reading, confirming entries across frames with one shared
 * FeedTrackSet, and a JSON round trip of a read result. The tracker checks depend on their order,
 * because each Update builds on the state left by the calls before it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Recon
{
    public static class FeedChecks
    {
        public static int Run(string report)
        {
            List<string> log = new List<string>();
            // A false condition throws with the check's message, which skips all later checks; the
            // catch then appends the exception as a FAIL line after the PASS lines already logged.
            Action<bool,string> ok=delegate(bool v,string m){ if(!v) throw new Exception(m); log.Add("PASS: "+m); };
            try
            {
                // An empty bitmap has nothing to anchor on, so Prepare must report the result as
                // not Ready.
                using(Bitmap blank=new Bitmap(1700,478))
                    ok(!FeedReader.Prepare(blank, new ReadArea(.008,.43,.4,.2), 2560, 1440).Ready, "blank background cannot create an anchored feed entry");
                // The kill and death entries built here are reused by the tracker checks further
                // down.
                FeedEntry kill=FeedReader.Classify("Marlowick","Other Player","Marlowick",.2,"rifle");
                FeedEntry death=FeedReader.Classify("Other Player","Marlowick","Marlowick",.4,"rifle");
                ok(kill.Relevant && kill.Kind=="Possible kill", "exact killer name classified");
                ok(death.Relevant && death.Kind=="Possible death", "exact victim name classified");
                ok(!FeedReader.Classify("Marlowic","Other","Marlowick",.2,"").Relevant, "partial own name is not guessed");
                ok(FeedReader.Classify("Marlowick","Marlowick","Marlowick",.2,"").Ambiguous, "same-player event excluded from kill and death estimates");
                // The two names differ by a single character, so the entry must be treated as the
                // player against themselves rather than as a kill.
                ok(FeedReader.Classify("Duskrocket","Duskroeket","Duskrocket",.2,"").Ambiguous, "recorded one-character self-event error is rejected");
                ok(FeedReader.Classify("Other","[6m] Marlowick","Marlowick",.2,"").Kind=="Possible death", "explicit distance tag is separate from victim name");
                ok(FeedReader.Classify("Other","","Marlowick",.2,"").Ambiguous, "missing victim does not become a kill");
                ok(FeedReader.Classify("Duskrocket","uskrocke","Duskrocket",.2,"").Ambiguous, "truncated near-self name is not counted as a kill");
                ok(FeedReader.SelectName("uskrocke","Duskrocket")=="Duskrocket", "enhanced real crop can restore observed edge letters");
                ok(FeedReader.SelectName("Marlowic","")=="Marlowic", "missing own-name letters are never invented");
                ok(FeedReader.SelectName("VisiblePlayer","DifferentPerson")=="VisiblePlayer", "unrelated enhanced text does not replace the original name");
                // The base time t is shared by the next checks, and every later frame time is
                // given as an offset from it.
                FeedTrackSet tracks=new FeedTrackSet(); DateTime t=DateTime.UtcNow;
                ok(tracks.Update(new List<FeedEntry>{kill}, t).Count==0, "one frame is insufficient");
                // A second frame with the same timestamp adds no new evidence, so the count stays
                // at zero.
                ok(tracks.Update(new List<FeedEntry>{kill}, t).Count==0, "duplicate timestamp cannot count as independent evidence");
                // The entry confirms only once it is seen in a second frame 400 ms later, and
                // exactly one candidate comes out.
                ok(tracks.Update(new List<FeedEntry>{kill}, t.AddMilliseconds(400)).Count==1, "second independent frame yields one candidate");
                ok(tracks.Update(new List<FeedEntry>{kill}, t.AddMilliseconds(800)).Count==0, "visible event not recounted");
                // An empty frame at one second simulates an OCR dropout before the same row
                // appears again at two seconds.
                tracks.Update(new List<FeedEntry>(), t.AddSeconds(1));
                ok(tracks.Update(new List<FeedEntry>{kill}, t.AddSeconds(2)).Count==0, "short OCR dropout does not recount confirmed entry");
                FeedEntry second=FeedReader.Classify("Marlowick","Other Player","Marlowick",.4,"rifle");
                // At three seconds a second, identical row appears beside the confirmed one; it
                // needs its own second frame, which arrives at 3.4 s.
                ok(tracks.Update(new List<FeedEntry>{kill,second}, t.AddSeconds(3)).Count==0, "identical new row waits for confirmation");
                ok(tracks.Update(new List<FeedEntry>{kill,second}, t.AddSeconds(3.4)).Count==1, "two simultaneously visible identical rows produce only one additional candidate");
                // This frame's time of two seconds is earlier than the last update at 3.4 s, so it
                // is ignored.
                ok(tracks.Update(new List<FeedEntry>{death}, t.AddSeconds(2)).Count==0, "out-of-order frames discarded");
                FeedEntry minor=FeedReader.Classify("Marlowick","Other Playar","Marlowick",.2,"rifle");
                ok(tracks.Update(new List<FeedEntry>{minor}, t.AddSeconds(4)).Count==0, "minor victim OCR change does not create another event");
                TargetFeedRead read=new TargetFeedRead{Status="test",Entries=new List<FeedEntry>{kill}};
                ok(Store.Json().Deserialize<TargetFeedRead>(Store.Json().Serialize(read)).Entries[0].Killer=="Marlowick","structured feed result round trips without images");
                // The count is taken before this summary line is added, so it equals the number of
                // PASS lines.
                log.Add("All " + log.Count + " feed logic checks passed. Synthetic test data only.");
                File.WriteAllLines(report, log); return 0;
            }
            catch(Exception ex){ log.Add("FAIL: "+ex); File.WriteAllLines(report, log); return 1; }
        }
    }
}

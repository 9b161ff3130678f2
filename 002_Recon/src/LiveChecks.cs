using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Recon {
    /// <summary>
    /// StableReading and FeedDeduper filter noisy OCR over time: a scoreboard reading counts only
    /// after two matching readings, and a feed line is emitted once per newly seen instance. Run
    /// feeds synthetic OCR words through LiveParser, both filters, ReadArea validation and the
    /// default JSON state. It writes a PASS line per check and returns 0, or 3 with the exception
    /// appended at the first failure. Render draws the main form to a PNG using a throwaway data
    /// directory.
    /// </summary>
    public class StableReading {
        string pending="";
        int hits;
        DateTime last=DateTime.MinValue;
        /// <summary>
        /// An empty key clears the state. A timestamp not later than the last one is ignored
        /// without changing anything. A different key, or a gap over 8 s, restarts the count. The
        /// method returns true from the second consecutive matching reading on: readings at t and
        /// t+1 give hits=2.
        /// </summary>
        public bool Accept(Dictionary<string,int> values, DateTime at){ var key=LiveParser.Key(values); if(key.Length==0){pending="";hits=0;return false;} if(at<=last)return false; if(key!=pending || at-last>TimeSpan.FromSeconds(8)){pending=key;hits=0;} hits++;last=at; return hits>=2; }
        public void Reset(){ pending=""; hits=0; last=DateTime.MinValue; }
    }
    public class FeedDeduper {
        /// <summary>
        /// Count is the number of instances already emitted, Pending is the multiplicity seen most
        /// recently, and Hits is how many consecutive readings showed that multiplicity.
        /// </summary>
        class Seen { public int Count,Pending,Hits; public DateTime Last; }
        readonly Dictionary<string,Seen> seen=new Dictionary<string,Seen>();
        public List<FeedObservation> Update(List<FeedObservation> rows, DateTime at) {
            var output=new List<FeedObservation>();
            // Grouping by kind plus normalized text turns identical lines in one frame into a
            // multiplicity, not separate events.
            foreach (var group in rows.GroupBy(r=>r.Kind+":"+Util.Normalize(r.Text))) {
                // An entry not seen for over 6 s is replaced, so its emitted Count restarts and
                // the line can be reported again.
                if (!seen.TryGetValue(group.Key,out var old)||at-old.Last>TimeSpan.FromSeconds(6)) { old=new Seen(); seen[group.Key]=old; }
                int observed=group.Count();
                if(old.Pending==observed&&at-old.Last<TimeSpan.FromSeconds(5))old.Hits++; else { old.Pending=observed; old.Hits=1; }
                old.Last=at;
                // Only the increase over the emitted count is output, and Count never drops when a
                // group vanishes. At +5 with no rows and +6 with one row, Pending becomes 1, but 1
                // is not more than Count 2, so nothing is recounted.
                if (old.Hits>=2 && observed>old.Count) { for(var i=old.Count;i<observed;i++)output.Add(group.First()); old.Count=observed; }
            }
            // Entries idle for over a minute are pruned so the dictionary does not grow without
            // bound.
            foreach(var key in seen.Where(q=>at-q.Value.Last>TimeSpan.FromMinutes(1)).Select(q=>q.Key).ToList())seen.Remove(key);
            return output;
        }
        public void Reset(){ seen.Clear(); }
    }
    public static class LiveChecks {
        /// <summary>
        /// Check throws on the first failure, so later checks never run and the report holds the
        /// passes so far plus the exception.
        /// </summary>
        static void Check(bool condition,string label,List<string> lines){ if(!condition)throw new Exception("FAIL: "+label); lines.Add("PASS: "+label); }
        /// <summary>
        /// The fixture puts headers on y=30 and values on y=110, 180 px apart; "3,200" is expected
        /// to parse as 3200.
        /// </summary>
        public static int Run(string report){ var lines=new List<string>(); try{ var cfg=new LiveConfig(); var ocr=new OcrResult{Ok=true}; var headers=new[]{"Player","Kills","Deaths","Assists","Score"}; var values=new[]{"RECON_TEST","24","8","6","3,200"}; for(int i=0;i<5;i++){ocr.Words.Add(new Word{Text=headers[i],X=i*180,Y=30,W=75,H=20});ocr.Words.Add(new Word{Text=values[i],X=i*180,Y=110,W=35,H=20});}
 var board=LiveParser.Board(ocr,"RECON_TEST",1000,cfg); Check(board.Count==4 && board["Kills"]==24 && board["Deaths"]==8 && board["Score"]==3200,"scoreboard headers and thousands separators",lines);
 Check(LiveParser.Board(ocr,"RECON",1000,cfg).Count==0,"partial player name is not matched",lines);
 // A second word with the player name creates two candidate rows; it is removed again right after.
 ocr.Words.Add(new Word{Text="RECON_TEST",X=0,Y=160,W=100,H=20}); Check(LiveParser.Board(ocr,"RECON_TEST",1000,cfg).Count==0,"ambiguous player rows rejected",lines);ocr.Words.RemoveAt(ocr.Words.Count-1);
 // Removing the Deaths header lasts for the rest of Run, including the calibrated-column check
 // below.
 ocr.Words.RemoveAll(w=>w.Text=="Deaths"); Check(LiveParser.Board(ocr,"RECON_TEST",1000,cfg).Count==0,"unknown deaths are not converted to zero",lines);
 Check(!LiveParser.Integer("O",out _)&&!LiveParser.Integer("-1",out _),"invalid numeric text is rejected",lines);
 var stable=new StableReading(); var at=DateTime.UtcNow; Check(!stable.Accept(board,at),"one reading is insufficient",lines); Check(stable.Accept(board,at.AddSeconds(1)),"two matching observations accepted",lines); Check(!stable.Accept(board,at.AddSeconds(1)),"same timestamp cannot count twice",lines);
 var changed=new Dictionary<string,int>(board); changed["Kills"]++;
 // After the empty reading resets the state, the changed reading at +5 counts as the first again.
 Check(!stable.Accept(changed,at.AddSeconds(2)),"changed score needs confirmation",lines); Check(stable.Accept(changed,at.AddSeconds(3)),"changed score confirmed on second read",lines); Check(!stable.Accept(new Dictionary<string,int>(),at.AddSeconds(4)),"missing scoreboard clears confirmation",lines); Check(!stable.Accept(changed,at.AddSeconds(5)),"scoreboard after a gap needs reconfirmation",lines);
 var feedOcr=new OcrResult{Ok=true}; cfg.Feed=new ReadArea(0,0,1,1); feedOcr.Words.Add(new Word{Text="RECON_TEST",X=100,Y=30,W=150,H=20}); feedOcr.Words.Add(new Word{Text="Opponent",X=700,Y=30,W=100,H=20});
 var rows=LiveParser.FeedRows(feedOcr,"RECON_TEST",1000,cfg); Check(rows.Count==1 && rows[0].Kind=="Possible kill","own name on killer side gives a candidate, not verified stats",lines); Check(LiveParser.FeedRows(feedOcr,"SomeoneElse",1000,cfg).Count==0,"unrelated feed rows ignored",lines);
 // Trace: +0 sets Hits 1; +1 sets Hits 2 and emits one; +2 is already counted; the pair at +3 and
 // +4 confirms multiplicity 2 and emits one more.
 var deduper=new FeedDeduper(); Check(deduper.Update(rows,at).Count==0,"feed waits for repeated observation",lines); Check(deduper.Update(rows,at.AddSeconds(1)).Count==1,"stable feed line produces one candidate",lines); Check(deduper.Update(rows,at.AddSeconds(2)).Count==0,"visible feed line is not counted repeatedly",lines); var twin=new List<FeedObservation>{rows[0],rows[0]}; Check(deduper.Update(twin,at.AddSeconds(3)).Count==0,"new identical feed line waits for confirmation",lines); Check(deduper.Update(twin,at.AddSeconds(4)).Count==1,"second simultaneous identical line adds only one candidate",lines); deduper.Update(new List<FeedObservation>(),at.AddSeconds(5)); Check(deduper.Update(rows,at.AddSeconds(6)).Count==0,"short OCR dropout does not recount a line",lines);
 Check(!new ReadArea(-1,0,1,1).Valid()&&new ReadArea(.1,.1,.8,.8).Valid(),"reading area bounds validation",lines);
 cfg.Columns["Kills"]=.18; cfg.Columns["Deaths"]=.36; Check(LiveParser.Board(ocr,"RECON_TEST",1000,cfg).Count==0,"calibrated columns require roster structure",lines);
 var raw=Store.Json().Serialize(new LiveData()); var fresh=Store.Json().Deserialize<LiveData>(raw); Check(!fresh.Config.Consent&&fresh.Snapshots.Count==0,"fresh live install is disarmed and contains no fake records",lines);
 lines.Add("All "+lines.Count+" live logic checks passed. Tests used synthetic data only."); File.WriteAllLines(report,lines); return 0; }catch(Exception e){lines.Add(e.ToString());File.WriteAllLines(report,lines);return 3;} }
        /// <summary>
        /// The temporary data directory is unique per call and is deleted in finally even if
        /// drawing fails. DoEvents lets the shown form handle pending messages before it is
        /// captured.
        /// </summary>
        public static int Render(string path){ var data=Path.Combine(Path.GetTempPath(),"ReconUI-"+Guid.NewGuid().ToString("N")); try{Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);var store=new Store(data); using(var form=new MainForm(store,false)){ form.Show(); Application.DoEvents(); using(var bmp=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));bmp.Save(path,ImageFormat.Png);} form.Close();} return 0;}finally{ if(Directory.Exists(data))Directory.Delete(data,true);} }
    }
}

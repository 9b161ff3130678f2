/*
 * Runs a self-test of the live OCR path. A form paints a fixed fake scoreboard, and its async Run
 * handler starts a LivePipe worker. Run then OCRs a bundled sample image and captures this form's
 * own window, and requires Util.Suggest to find 24 kills and 8 deaths in both results. A text
 * report is written, and the exit code is 0 only when every step passed. The other types hold
 * live-reading settings and records, and LiveParser turns OCR words into stats or kill-feed
 * candidates by position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Recon {
 // This measures capture and OCR with synthetic content only. It never opens a Ward0gs window,
 // automates input, reads game memory, writes a game file, or contacts a network service.
 public class LiveSmoke: Form {
  string report; LivePipe pipe;
  /// <summary>
  /// Returning true lets the test window appear without taking focus from whatever is active.
  /// </summary>
  protected override bool ShowWithoutActivation { get { return true; } }
  public LiveSmoke(string path) {
   report=path; Text="RECON synthetic capture test (not gameplay)"; ClientSize=new Size(1000,580);
   BackColor=Color.Black; ShowInTaskbar=false; StartPosition=FormStartPosition.Manual; Location=new Point(40,40);
   // Work starts on Shown so the window already has a handle, which the frame request passes as
   // Hwnd.
   Shown+=new EventHandler(Run);
  }
  protected override void OnPaint(PaintEventArgs e) {
   base.OnPaint(e); using(Font f=new Font("Segoe UI",22)) {
    e.Graphics.DrawString("SYNTHETIC TEST. NOT A REAL MATCH.",f,Brushes.White,20,30);
    // Values are drawn 100 pixels below their headers at the same x, so the RECON_TEST row lines
    // up under each header. The 24 and 8 drawn here are what both checks expect.
    string[] head={"Player","Kills","Deaths","Assists","Score"}, val={"RECON_TEST","24","8","6","3200"}; int[] x={20,410,530,680,830};
    for(int i=0;i<head.Length;i++){e.Graphics.DrawString(head[i],f,Brushes.White,x[i],180);e.Graphics.DrawString(val[i],f,Brushes.White,x[i],280);}
   }
  }
  async void Run(object sender, EventArgs e) {
   StringBuilder r=new StringBuilder(); int code=1;
   try {
    // Start must succeed before any Send. A failed reply throws with its error and lands in the
    // FAIL branch.
    pipe=new LivePipe(); LiveReply start=await pipe.Start(true); if(!start.Ok) throw new Exception(start.Error);
    r.AppendLine("PASS: persistent OCR worker starts");
    string sample=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"samples","SAMPLE-scoreboard.png");
    LiveReply ocr=await pipe.Send(new {Action="image",Path=sample}); if(!ocr.Ok||ocr.Board==null||!ocr.Board.Ok) throw new Exception("Sample: "+ocr.Error);
    Dictionary<string,int> sampleStats=Util.Suggest(ocr.Board,"RECON_TEST");
    if(!sampleStats.ContainsKey("Kills")||sampleStats["Kills"]!=24||!sampleStats.ContainsKey("Deaths")||sampleStats["Deaths"]!=8)
     throw new Exception("Sample mapping: "+Store.Json().Serialize(sampleStats));
    r.AppendLine("PASS: persistent memory OCR reads sample 24 kills and 8 deaths");
    await Task.Delay(500);
    // Each attempt repaints synchronously, then asks for one frame of this window covering the
    // whole client area (0,0,1,1 as fractions). A status other than "frame" means no frame yet, so
    // it waits 400 ms and tries again, up to four attempts.
    LiveReply frame=null; for(int i=0;i<4;i++) { Invalidate(); Update(); frame=await pipe.Send(new {Action="frame",Hwnd=Handle.ToInt64(),Pid=Process.GetCurrentProcess().Id,ClientOnly=true,BoardOnly=false,IncludeImage=true,Area=new {X=0,Y=0,W=1,H=1}});
     if(!frame.Ok) throw new Exception("WGC: "+frame.Error); if(frame.Status=="frame") break; await Task.Delay(400);
    }
    // Only the last reply counts, and it must be a real frame with a board.
    if(frame==null||frame.Status!="frame"||frame.Board==null) throw new Exception("No WGC frame: "+(frame==null?"none":frame.Status));
    r.AppendLine("PASS: WGC captures synthetic window "+frame.Width+" x "+frame.Height);
    Dictionary<string,int> stats=Util.Suggest(frame.Board,"RECON_TEST");
    if(!stats.ContainsKey("Kills")||stats["Kills"]!=24||!stats.ContainsKey("Deaths")||stats["Deaths"]!=8)
     throw new Exception("Captured mapping: "+Store.Json().Serialize(stats)+" text="+frame.Board.Text);
    r.AppendLine("PASS: automatic captured-window OCR reads 24 kills and 8 deaths"); r.AppendLine("No game window was captured. No game memory, inputs, or network were used.");
    code=0;
   } catch(Exception ex) { r.AppendLine("FAIL: "+ex); } finally {
    // Runs on pass and on failure: it stops the worker, writes whatever report text exists, sets
    // the exit code and closes the form, which ends Application.Run.
    if(pipe!=null) pipe.Dispose(); File.WriteAllText(report,r.ToString()); Environment.ExitCode=code; Close();
   }
  }
  [STAThread] public static void Main(string[] args) { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   Application.Run(new LiveSmoke(args.Length>0?args[0]:Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"live-smoke-results.txt")));
  }
 }
 public class ReadArea {
  /// <summary>
  /// Fractions of the captured width and height; the defaults cover the whole area.
  /// </summary>
  public double X,Y,W=1,H=1;
  public ReadArea() {}
  public ReadArea(double x,double y,double w,double h){X=x;Y=y;W=w;H=h;}
  /// <summary>
  /// Requires at least 2% in each dimension and an end within 1, with 0.001 slack for rounding. For
  /// example, .155+.69=.845 passes.
  /// </summary>
  public bool Valid() { return X>=0 && Y>=0 && W>=.02 && H>=.02 && X+W<=1.001 && Y+H<=1.001; }
 }
 public class LiveConfig {
  public bool Consent; public bool FeedEnabled=true; public ReadArea Board=new ReadArea(.155,.223,.69,.69);
  public ReadArea Feed=new ReadArea(.008,.430,.400,.200); public double Split=.5; public int IntervalMs=500;
  public int LayoutVersion;
  /// <summary>
  /// Column centres as fractions of board width. Board scales them by width, so Kills .5664 at
  /// width 1000 is 566.4 px.
  /// </summary>
  public static Dictionary<string,double> WardogsColumns() { return new Dictionary<string,double>{{"Kills",.5664},{"Assists",.6391},{"Deaths",.7127},{"Revives",.7864}}; }
  /// <summary>
  /// Empty by default, which leaves the calibrated fallback in Board unused until it is filled.
  /// </summary>
  public Dictionary<string,double> Columns=new Dictionary<string,double>();
 }
 public class LiveSnapshot { public string Id,Utc,SessionId,BlockId,Player,Provenance="client_ocr_stable_unreviewed",Note; public Dictionary<string,int> Stats=new Dictionary<string,int>(); }
 public class FeedObservation {
  public string Id,Utc,SessionId,BlockId,Kind,Text,Killer,Victim,ReaderVersion;
  public string Provenance="experimental_visible_feed_candidate";
 }
 public class LiveData { public int Schema=1; public LiveConfig Config=new LiveConfig(); public List<LiveSnapshot> Snapshots=new List<LiveSnapshot>(); public List<FeedObservation> Feed=new List<FeedObservation>(); }
 public static class LiveParser {
  /// <summary>
  /// Commas and outer spaces are removed, and only plain digits from 0 to 10,000,000 pass. "3,200"
  /// gives 3200, while "-1" and "+5" fail.
  /// </summary>
  public static bool Integer(string s,out int n) { return int.TryParse((s??"").Replace(",","").Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out n)&&n>=0&&n<=10000000; }
  public static Dictionary<string,int> Board(OcrResult o,string name,int width,LiveConfig cfg) {
   Dictionary<string,int> q=new Dictionary<string,int>(); if(o==null||!o.Ok||width<1) return q;
   // Exactly one row must contain the player; none or several rows give an empty result.
   var rows=Util.Rows(o.Words); var hr=rows.Where(r=>Util.HasPlayer(r,name)).ToList(); if(hr.Count!=1) return q;
   var b=hr[0]; double y=b.Average(w=>w.Y+w.H/2d); var c=new Dictionary<string,double>();
   // Match header words, not broader text in the same row, such as the session name.
   string[] want={"Kills","Deaths","Assists","Score","Revives"};
   // Picks the lowest row that lies wholly above the player row's centre and holds both "kills"
   // and "deaths" as whole words.
   var hdr=rows.Where(r=>r.Max(w=>w.Y+w.H)<y && r.Any(w=>Util.Normalize(w.Text)=="kills") && r.Any(w=>Util.Normalize(w.Text)=="deaths"))
    .OrderByDescending(r=>r.Average(w=>w.Y)).FirstOrDefault();
   if(hdr!=null) foreach(string key in want) { var ms=hdr.Where(w=>Util.Normalize(w.Text)==key.ToLowerInvariant()).ToList();
    // A header word is used only when it appears once. Its anchor is a quarter of the way into the
    // word.
    if(ms.Count==1) c[key]=ms[0].X+ms[0].W*.25;
   }
   if(!c.ContainsKey("Kills")||!c.ContainsKey("Deaths")) {
    // Fixed resolution-relative positions only; never a baked match row or player.
    if(cfg.Columns==null||!cfg.Columns.ContainsKey("Kills")||!cfg.Columns.ContainsKey("Deaths")) return q;
    // Use the configured column calibration, but only when this board proves that layout.
    c=cfg.Columns.ToDictionary(p=>p.Key,p=>p.Value*width);
    // Counts rows where Kills and Deaths each have exactly one integer within 1.5% of width of
    // their centre (±15 px at width 1000). Fewer than three such rows rejects the calibration.
    int proof=rows.Count(r=>c.Where(p=>p.Key=="Kills"||p.Key=="Deaths")
     .All(p=>r.Count(w=>{int n;return Integer(w.Text,out n)&&Math.Abs(w.X+w.W/2d-p.Value)<width*.015;})==1));
    if(proof<3) return q;
   }
   var nums=b.Where(w=>{int n;return Integer(w.Text,out n);}).ToList();
   foreach(var col in c) { var m=nums.Select(w=>new {W=w,D=Math.Abs(w.X+w.W/2d-col.Value)}).OrderBy(z=>z.D).ToList();
    if(m.Count==0) continue;
    double other=c.Where(p=>p.Key!=col.Key).Select(p=>Math.Abs(p.Value-col.Value)).DefaultIfEmpty(width*.1).Min();
    // Tolerance is the smaller of 4.5% of width and 45% of the gap to the nearest other column.
    // For Kills 566.4 and Assists 639.1 at width 1000, the gap is 72.7, so tol is min(45, 32.7) =
    // 32.7.
    double tol=Math.Min(width*.045,other*.45);
    if(m[0].D>tol) continue;
    if(m.Count>1 && Math.Abs(m[1].W.X+m[1].W.W/2d-col.Value)<=tol) continue; // ambiguous, not a value
    int v; if(Integer(m[0].W.Text,out v)) q[col.Key]=v;
   }
   // All or nothing: a result without both Kills and Deaths is emptied.
   if(!q.ContainsKey("Kills")||!q.ContainsKey("Deaths")) q.Clear(); return q;
  }
  /// <summary>
  /// Sorting by key makes the string independent of dictionary order, e.g. "Deaths:8|Kills:24".
  /// </summary>
  public static string Key(Dictionary<string,int> stats) { return String.Join("|", stats.OrderBy(q=>q.Key).Select(q=>q.Key+":"+q.Value)); }
  /// <summary>
  /// Each row with the player is split at its widest word gap. The side holding the player decides
  /// whether it is a kill or a death.
  /// </summary>
  public static List<FeedObservation> FeedRows(OcrResult o,string name,int width,LiveConfig cfg) {
   var list=new List<FeedObservation>(); if(o==null||!o.Ok||String.IsNullOrWhiteSpace(name)) return list;
   var rows=Util.Rows(o.Words);
   foreach(var raw in rows) {
    var row=raw.Where(w=>!string.IsNullOrWhiteSpace(w.Text)).OrderBy(w=>w.X).ToList();
    if(row.Count<2||!Util.HasPlayer(row,name)) continue;
    // A separator normally leaves a larger gap than ordinary word spacing.
    var gaps=Enumerable.Range(0,row.Count-1).Select(i=>new {I=i,G=row[i+1].X-(row[i].X+row[i].W)}).OrderByDescending(g=>g.G).ToList();
    var best=gaps[0]; double avgH=row.Average(w=>w.H);
    // Rejects rows whose widest gap is below max(0.7 × average height, 0.6% of width), e.g. 14 px
    // for 20 px words at width 1000. It also rejects rows where the second gap reaches 75% of the
    // widest, since then no separator stands out.
    if(best.G<Math.Max(avgH*.7,width*.006) || (gaps.Count>1&&gaps[1].G>best.G*.75)) continue;
    var left=row.Take(best.I+1).ToList(); var right=row.Skip(best.I+1).ToList();
    bool pl=Util.HasPlayer(left,name), pr=Util.HasPlayer(right,name);
    if(pl==pr) continue;  // either both sides contain the player (suicide/self) or neither
    var other=pl?right:left; string text=String.Join(" ",other.Select(w=>w.Text));
    // The opposing side needs two normalized characters and at least one letter, so stray symbols
    // or bare numbers are skipped.
    if(Util.Normalize(text).Length<2||!text.Any(char.IsLetter)) continue;
    // Only Kind and the full row text are set; ids, times, Killer and Victim stay null here.
    list.Add(new FeedObservation{Kind=pl?"Possible kill":"Possible death",Text=String.Join(" ",row.Select(w=>w.Text))});
   }
   return list;
  }
 }
}

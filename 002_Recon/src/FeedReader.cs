using System;using System.Collections.Generic;using System.Drawing;using System.Drawing.Drawing2D;using System.Drawing.Imaging;using System.IO;using System.Linq;using System.Runtime.InteropServices;using System.Text;using System.Text.RegularExpressions;

namespace Recon
{
    /// <summary>Reads the visible kill-feed lines.</summary>
    /// <remarks>
    /// A feed line is a band of bright text in the feed crop. It is split at
    /// its one clear separator, a wide gap or a lone icon between two wide
    /// gaps, into a killer and a victim cell. Each cell is stacked twice in
    /// 80 px tiles on one canvas for the text reader: as found, and with a
    /// margin and stretched contrast, so letters at the crop edge can be
    /// restored by SelectName.
    ///
    /// Only the exact player name makes an entry relevant. A line with no
    /// single separator is skipped, never guessed.
    /// </remarks>
    public static class FeedReader
    {
        private const int Step=80, Origin=20;
        private static readonly string[] Sides={"Killer","Victim","Killer enhanced","Victim enhanced"};
        // Text pixels are bright: luminance above 150.
        private static bool Ink(int r,int g,int b){return r*299+g*587+b*114>150000;}
        public static FeedPlan Prepare(Bitmap feedCrop,ReadArea area,int fullWidth,int fullHeight)
        {
            var plan=new FeedPlan{Status="No kill-feed line is visible."};
            if(feedCrop==null||area==null||!area.Valid()||fullWidth<1||fullHeight<1)return plan;
            int w=feedCrop.Width,h=feedCrop.Height;var ink=new bool[w,h];
            using(var b=new Bitmap(w,h,PixelFormat.Format32bppArgb))
            {
                using(var g=Graphics.FromImage(b)){g.DrawImageUnscaled(feedCrop,0,0);}
                BitmapData d=b.LockBits(new Rectangle(0,0,w,h),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
                try
                {
                    var p=new byte[Math.Abs(d.Stride)*h];Marshal.Copy(d.Scan0,p,0,p.Length);
                    for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*Math.Abs(d.Stride)+x*4;ink[x,y]=Ink(p[i+2],p[i+1],p[i]);}
                }
                finally{b.UnlockBits(d);}
            }
            // Crop pixels per screen pixel; a line's text is 6 to 64 screen pixels high.
            double scale=h/(area.H*fullHeight);
            var bands=new List<int[]>();
            for(int y=0;y<h;y++)
            {
                bool any=false;for(int x=0;x<w&&!any;x++)any=ink[x,y];
                if(!any)continue;
                // Rows at most two pixels apart belong to the same band.
                if(bands.Count>0&&y-bands.Last()[1]<=3)bands.Last()[1]=y;else bands.Add(new[]{y,y});
            }
            foreach(var band in bands.Where(q=>q[1]-q[0]+1>=6*scale&&q[1]-q[0]+1<=64*scale))
            {
                int top=band[0],height=band[1]-band[0]+1;
                var groups=new List<int[]>();
                for(int x=0;x<w;x++)
                {
                    bool any=false;for(int y=top;y<top+height&&!any;y++)any=ink[x,y];
                    if(!any)continue;
                    // Gaps under 0.7 of the text height are letter and word spacing inside one name.
                    if(groups.Count>0&&x-groups.Last()[1]<height*.7)groups.Last()[1]=x;else groups.Add(new[]{x,x});
                }
                Func<int[],Rectangle> cell=q=>new Rectangle(q[0],top,q[1]-q[0]+1,height);
                var line=new FeedLinePlan{Index=plan.Lines.Count,Y=area.Y+area.H*(top+height/2.0)/h};
                if(groups.Count==2){line.Icon="";line.Killer=cell(groups[0]);line.Victim=cell(groups[1]);line.Separator=new Rectangle(groups[0][1]+1,top,groups[1][0]-groups[0][1]-1,height);}
                // A middle group no wider than 2.5 text heights is the event icon.
                else if(groups.Count==3&&groups[1][1]-groups[1][0]+1<=height*2.5){line.Icon="icon";line.Killer=cell(groups[0]);line.Victim=cell(groups[2]);line.Separator=cell(groups[1]);}
                else continue;
                plan.Lines.Add(line);
                // Four tiles a line; eight lines keep the canvas within 2600 px.
                if(plan.Lines.Count==8)break;
            }
            if(plan.Lines.Count==0)return plan;
            plan.Height=plan.Lines.Count*Sides.Length*Step;
            using(var canvas=new Bitmap(plan.Width,plan.Height,PixelFormat.Format32bppArgb))
            {
                using(var g=Graphics.FromImage(canvas))
                {
                    g.Clear(Color.Black);g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                    foreach(var line in plan.Lines)
                        for(int s=0;s<Sides.Length;s++)
                        {
                            var r=s%2==0?line.Killer:line.Victim;
                            int y=plan.Tiles.Count*Step;
                            plan.Tiles.Add(new FeedTile{Index=line.Index,Top=y,Bottom=y+Step,Side=Sides[s]});
                            // The enhanced cell reaches half a text height past the name on each
                            // side and is drawn in pure white on black.
                            int m=s<2?1:r.Height/2;
                            var crop=Rectangle.Intersect(new Rectangle(0,0,w,h),Rectangle.Inflate(r,m,Math.Max(1,m/2)));
                            using(var tile=new Bitmap(crop.Width,crop.Height,PixelFormat.Format32bppArgb))
                            {
                                if(s<2)using(var tg=Graphics.FromImage(tile))tg.DrawImage(feedCrop,new Rectangle(0,0,crop.Width,crop.Height),crop,GraphicsUnit.Pixel);
                                else for(int yy=0;yy<crop.Height;yy++)for(int xx=0;xx<crop.Width;xx++)tile.SetPixel(xx,yy,ink[crop.X+xx,crop.Y+yy]?Color.White:Color.Black);
                                double f=Math.Min(4.0,Math.Min(48.0/crop.Height,(plan.Width-Origin-24.0)/crop.Width));
                                int dw=Math.Max(1,(int)(crop.Width*f)),dh=Math.Max(1,(int)(crop.Height*f));
                                g.DrawImage(tile,new Rectangle(Origin,y+(Step-dh)/2,dw,dh));
                            }
                        }
                }
                using(var ms=new MemoryStream()){canvas.Save(ms,ImageFormat.Png);plan.ImageBytes=ms.ToArray();}
            }
            plan.Ready=true;
            plan.Status="Kill-feed lines isolated. Checking killer and victim names.";
            return plan;
        }
        private static string CellText(OcrResult o,FeedPlan plan,int index,string side)
        {
            var t=plan.Tiles.Single(q=>q.Index==index&&q.Side==side);
            return string.Join(" ",(o.Words??new List<Word>()).Where(q=>q.Y+q.H*0.5>=t.Top&&q.Y+q.H*0.5<t.Bottom).OrderBy(q=>q.X).Select(q=>q.Text)).Trim();
        }
        public static TargetFeedRead Parse(FeedPlan plan,OcrResult o,string name)
        {
            var r=new TargetFeedRead{Status=plan==null?"No feed plan.":plan.Status,Debug=""};
            if(plan==null||!plan.Ready)return r;
            r.VisibleRows=plan.Lines.Count;
            if(o==null||!o.Ok){r.Status="The feed text reader returned no result.";return r;}
            var debug=new StringBuilder();
            foreach(var line in plan.Lines)
            {
                var e=Classify(SelectName(CellText(o,plan,line.Index,"Killer"),CellText(o,plan,line.Index,"Killer enhanced")),SelectName(CellText(o,plan,line.Index,"Victim"),CellText(o,plan,line.Index,"Victim enhanced")),name,line.Y,line.Icon);
                r.Entries.Add(e);
                debug.AppendLine(e.Text+" | "+e.Kind+(e.Ambiguous?" [ambiguous]":""));
            }
            r.Status=r.Entries.Count(e=>e.Relevant&&!e.Ambiguous)+" of "+r.VisibleRows+" feed lines name you. Each needs a second frame.";
            r.Debug=debug.ToString();
            return r;
        }
        // Counts the single-letter insertions, deletions and substitutions between two texts.
        internal static int Distance(string a,string b)
        {
            var row=Enumerable.Range(0,b.Length+1).ToArray();
            for(int i=1;i<=a.Length;i++)
            {
                int diagonal=row[0];row[0]=i;
                for(int j=1;j<=b.Length;j++){int above=row[j];row[j]=Math.Min(Math.Min(row[j]+1,row[j-1]+1),diagonal+(a[i-1]==b[j-1]?0:1));diagonal=above;}
            }
            return row[b.Length];
        }
        private static bool Exact(string side,string player){return Util.HasPlayer(side.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries).Select(t=>new Word{Text=t}).ToList(),player);}
        // A name one letter from the player's, or a cut-off piece of it, may be a misread self-event.
        private static bool NearSelf(string side,string player)
        {
            string a=Util.Normalize(side),q=Util.Normalize(player);
            return a.Length>0&&a!=q&&(Distance(a,q)<=1||(a.Length>=3&&q.Contains(a)));
        }
        public static FeedEntry Classify(string killer,string victim,string player,double y,string icon)
        {
            // A distance tag such as "[6m] " is not part of a name.
            Func<string,string> clean=s=>Regex.Replace(Regex.Replace(s??"",@"\[\s*\d+\s*m\s*\]"," "),@"\s+"," ").Trim();
            killer=clean(killer);victim=clean(victim);
            bool k=Exact(killer,player),v=Exact(victim,player);
            var e=new FeedEntry{Killer=killer,Victim=victim,Y=y,Icon=icon??"",Text=killer+" > "+victim,Relevant=k||v};
            e.Kind=k&&!v?"Possible kill":v&&!k?"Possible death":"Other";
            // The player on both sides, a missing side or a near-self name on the other side is
            // never counted as a kill or a death.
            e.Ambiguous=(k&&v)||Util.Normalize(killer).Length==0||Util.Normalize(victim).Length==0||(k&&NearSelf(victim,player))||(v&&NearSelf(killer,player));
            e.Key=e.Kind+":"+Util.Normalize(killer)+">"+Util.Normalize(victim);
            return e;
        }
        public static string SelectName(string observed,string enhanced)
        {
            string o=(observed??"").Trim(),e=(enhanced??"").Trim();
            int at=o.Length==0?-1:e.IndexOf(o,StringComparison.Ordinal);
            // The enhanced read wins only when it holds the observed text whole and adds letters
            // or digits at its edges; missing letters are never invented.
            return at>=0&&e.Length>o.Length&&(e.Substring(0,at)+e.Substring(at+o.Length)).All(char.IsLetterOrDigit)?e:o;
        }
    }
    /// <summary>
    /// Turns feed entries of successive frames into events: a line counts once, on its second
    /// frame, and is remembered while it stays visible or returns within six seconds.
    /// </summary>
    public sealed class FeedTrackSet
    {
        sealed class Track{public FeedEntry Entry;public bool Counted;public DateTime Last;}
        readonly List<Track> tracks=new List<Track>();
        DateTime last=DateTime.MinValue;
        // Same kind and each name at most one letter apart.
        static bool Same(FeedEntry a,FeedEntry b){return a.Kind==b.Kind&&FeedReader.Distance(Util.Normalize(a.Killer),Util.Normalize(b.Killer))<=1&&FeedReader.Distance(Util.Normalize(a.Victim),Util.Normalize(b.Victim))<=1;}
        public List<FeedObservation> Update(List<FeedEntry> entries,DateTime at)
        {
            var output=new List<FeedObservation>();
            // A repeated or older frame time is no new evidence, so the whole frame is discarded.
            if(at<=last)return output;
            last=at;
            tracks.RemoveAll(t=>at-t.Last>TimeSpan.FromSeconds(6));
            var open=new List<Track>(tracks);
            foreach(var e in (entries??new List<FeedEntry>()).Where(q=>q.Relevant&&!q.Ambiguous))
            {
                // Each line continues the nearest matching track not yet taken in this frame, so two
                // identical visible lines keep two tracks.
                var t=open.Where(q=>Same(q.Entry,e)).OrderBy(q=>Math.Abs(q.Entry.Y-e.Y)).FirstOrDefault();
                if(t==null){tracks.Add(new Track{Entry=e,Last=at});continue;}
                open.Remove(t);t.Entry=e;t.Last=at;
                if(t.Counted)continue;
                t.Counted=true;
                output.Add(new FeedObservation{Id=Util.Id(),Utc=at.ToString("o"),Kind=e.Kind,Text=e.Text,Killer=e.Killer,Victim=e.Victim,ReaderVersion=Util.Version});
            }
            return output;
        }
        public void Reset(){tracks.Clear();last=DateTime.MinValue;}
    }
}

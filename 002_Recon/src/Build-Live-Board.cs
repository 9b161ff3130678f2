/*
 * Finds one scoreboard row framed by golden horizontal borders in a screenshot. It crops the
 * player name plus each stat column's header and value, and stacks them as labelled tiles on one
 * black PNG canvas. After text recognition, Parse ties the recognised words back to tiles by their
 * vertical centre, and it accepts a count only when the exact name and a matching header are read.
 * Prepare must run before Parse, because Parse relies on the tile list and the Ready flag that
 * Prepare fills in. RowChecks drives both with a drawn bitmap and hand-built word lists, writing
 * one PASS line per check to a report file and stopping at the first failure.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Drawing;using System.Drawing.Drawing2D;using System.Drawing.Imaging;using System.IO;using System.Linq;using System.Net.Http;using System.Runtime.InteropServices;using System.Security.Principal;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Web.Script.Serialization;using System.Windows.Forms;

namespace Recon
{
    /// <summary>Reads the already-highlighted scoreboard row.</summary>
    /// <remarks>
    /// The target row is not searched for inside the scoreboard text. Only a
    /// row framed by a clearly saturated golden outline is taken. The player
    /// name, the four column headers and the four value cells are then
    /// cropped and stacked in 140 px tiles on one canvas for the text reader,
    /// whose word boxes tie each word to its tile.
    ///
    /// Only that outline and the exact player name create a row. No assumed
    /// row position, zero, team or synthetic data.
    /// </remarks>
    public static class RowReader
    {
        /// <summary>
        /// Order matters here: Prepare emits one header tile and one value tile per key in this
        /// order, and the column gaps it validates are taken between consecutive entries.
        /// </summary>
        public static readonly string[] Keys = new[] { "Kills", "Assists", "Deaths", "Revives" };
        /// <summary>
        /// Step is the height of each tile on the OCR canvas. Origin is the x where every crop is
        /// drawn, and words starting left of Origin minus 3 count as printed labels, not content.
        /// </summary>
        private const int Step = 140, Origin = 220;
        /// <summary>
        /// Marks a pixel row as border when more than 65% of the samples across it are golden, then
        /// groups lit rows and takes the gap between each pair of adjacent groups as a row
        /// candidate. Samples are every third pixel between 2% and 97% of the width. Returns
        /// Rectangle.Empty unless exactly one gap has a plausible height, so zero or several framed
        /// rows yield nothing.
        /// </summary>
        public static Rectangle FindHighlight(Bitmap source)
        {
            // Redrawing into a 32bpp ARGB copy fixes the layout at four bytes per pixel, which the
            // index arithmetic below relies on whatever the source format is.
            using (var b=new Bitmap(source.Width,source.Height,PixelFormat.Format32bppArgb))
            {
                using (var g=Graphics.FromImage(b)){g.DrawImageUnscaled(source,0,0);}
                BitmapData d=b.LockBits(new Rectangle(0,0,b.Width,b.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
                var rows=new List<int>();
                try
                {
                    var p=new byte[Math.Abs(d.Stride)*b.Height];Marshal.Copy(d.Scan0,p,0,p.Length);
                    int left=(int)(b.Width*0.02),right=(int)(b.Width*0.97);
                    for(int y=(int)(b.Height*0.025);y<(int)(b.Height*0.98);y++)
                    {
                        int hit=0,total=0;int row=y*Math.Abs(d.Stride);
                        for(int x=left;x<right;x+=3)
                        {
                            // Bytes sit in blue, green, red order for this format. The golden test
                            // needs red 8% above green and green 17% above blue; the colour
                            // (195,156,33) passes, since 195 > 168.5 and 156 > 38.6.
                            int i=row+x*4,B=p[i],G=p[i+1],R=p[i+2];total++;
                            if(R>85&&G>60&&B<140&&R>G*1.08&&G>B*1.17)hit++;
                        }
                        // A row with 300 samples needs at least 196 golden hits.
                        if(total>0&&hit>total*0.65)rows.Add(y);
                    }
                }
                finally{b.UnlockBits(d);}
                var groups=new List<List<int>>();
                // Lit rows with at most one unlit row between them join one group, so a thick or
                // slightly broken line counts as a single border.
                foreach(int y in rows){if(groups.Count==0||y-groups.Last().Last()>2)groups.Add(new List<int>());groups.Last().Add(y);}
                var borders=new List<Rectangle>();
                for(int i=0;i+1<groups.Count;i++)
                {
                    // Two pixels are trimmed on each side to keep the border lines out of the row.
                    // Example: groups ending at 401 and starting at 447 give top 403, bottom 445
                    // and height 42.
                    int top=groups[i].Last()+2,bottom=groups[i+1].First()-2;
                    int height=bottom-top;
                    // Height must lie between max(12, 1.6% of image height) and 7.5% of it; on an
                    // 850 px image that is 13.6 to 63.75, so 42 passes. The rectangle always spans
                    // the full image width.
                    if(height>=Math.Max(12,b.Height*0.016)&&height<=b.Height*0.075)borders.Add(new Rectangle(0,top,b.Width,height));
                }
                return borders.Count==1 ? borders[0] : Rectangle.Empty;
            }
        }
        /// <summary>
        /// Converts a fractional rectangle to whole pixels by flooring the top-left and ceiling the
        /// bottom-right, then clamps it to the bitmap; a region off the image gets zero width or
        /// height, never negative.
        /// </summary>
        private static Rectangle Clip(Bitmap b,double x,double y,double w,double h)
        {
            int left=Math.Max(0,(int)Math.Floor(x)),top=Math.Max(0,(int)Math.Floor(y));
            int right=Math.Min(b.Width,(int)Math.Ceiling(x+w)),bottom=Math.Min(b.Height,(int)Math.Ceiling(y+h));
            return new Rectangle(left,top,Math.Max(0,right-left),Math.Max(0,bottom-top));
        }
        /// <summary>
        /// Appends one tile record at the next 140 px slot, prints a white READ label at its left
        /// and draws the crop scaled at x = Origin. CellText later strips that label, so a cell
        /// read without it is rejected.
        /// </summary>
        private static void AddTile(Graphics g,Bitmap source,Rectangle crop,RowPlan plan,string kind,string key)
        {
            // An undersized crop aborts the whole plan, because Prepare does not catch this
            // exception.
            if(crop.Width<2||crop.Height<2)throw new InvalidDataException("Reading area does not contain the required roster fields.");
            // The tile index comes from the list count, so tile positions follow the call order in
            // Prepare.
            int index=plan.Tiles.Count,y=index*Step;
            plan.Tiles.Add(new RowTile{Kind=kind,Key=key,Top=y,Bottom=y+Step});
            bool value=kind=="Value";
            // Value labels use a 48 px font, right-aligned to end about 4 px past Origin next to
            // the number; name and header labels use 24 px at x = 20.
            using(var small=new Font("Segoe UI",value?48:24,FontStyle.Regular,GraphicsUnit.Pixel)) g.DrawString("READ",small,Brushes.White,value?220-g.MeasureString("READ",small).Width+4:20,y+43);
            if(value)
            {
                // Scoreboard numbers are bright white. Cropping to the box of
                // bright pixels removes row-highlight colour before OCR.
                int L=crop.Right,T=crop.Bottom,R=-1,B=-1;
                for(int yy=crop.Top;yy<crop.Bottom;yy++)for(int xx=crop.Left;xx<crop.Right;xx++)
                {
                    Color c=source.GetPixel(xx,yy);
                    if(c.R>145&&c.G>145&&c.B>145){L=Math.Min(L,xx);T=Math.Min(T,yy);R=Math.Max(R,xx);B=Math.Max(B,yy);}
                }
                // When no bright pixel exists, the tile stays recorded but blank, so its cell
                // later reads as the label alone and is not accepted.
                if(R<L||B<T)return;
                // Pads the bright box by about 3 px on each side; with L = 10 and R = 20 the crop
                // runs from 7 to 24.
                crop=Clip(source,L-3,T-3,R-L+7,B-T+7);
            }
            // Scale is capped at 4. Otherwise it fits the crop to 48 px high for values or 100 px
            // for other tiles, and to the canvas width right of Origin less 24 px. A 15 px high
            // value crop gets 48/15 = 3.2 unless its width limits it further.
            double scale=Math.Min(value?4.0:4.0,Math.Min((value?48.0:100.0)/crop.Height,(plan.Width-Origin-24.0)/crop.Width));
            int dw=Math.Max(1,(int)(crop.Width*scale)),dh=Math.Max(1,(int)(crop.Height*scale));
            // Centres the scaled crop vertically in its tile, so word centres fall inside the
            // Top..Bottom band that Words and CellText filter on.
            g.DrawImage(source,new Rectangle(Origin,y+(Step-dh)/2,dw,dh),crop,GraphicsUnit.Pixel);
        }
        /// <summary>
        /// Returns a plan with Ready false and an explanatory Status on missing input, a missing
        /// highlight or a layout mismatch; only a fully built canvas sets Ready. Column starts and
        /// the name field use the same units as area.X and area.W and are mapped into the image
        /// through the reading area.
        /// </summary>
        public static RowPlan Prepare(Bitmap image,ReadArea area,int fullWidth,int fullHeight,Dictionary<string,double> columns)
        {
            var plan=new RowPlan{Status="Waiting for the highlighted player row. Open the scoreboard and scroll your row into view."};
            // fullWidth and fullHeight are only checked for being positive here.
            if(image==null||area==null||!area.Valid()||fullWidth<1||fullHeight<1)return plan;
            Rectangle focus=FindHighlight(image);
            if(focus.IsEmpty)return plan;
            // Every stat column must lie strictly inside the reading area's horizontal span.
            if(columns==null||Keys.Any(k=>!columns.ContainsKey(k)||columns[k]<=area.X||columns[k]>=area.X+area.W)){plan.Status="Scoreboard columns are outside the saved reading area. Restore the WARDOGS layout.";return plan;}
            var starts=Keys.Select(k=>columns[k]).ToArray();
            // Each column must start at least 0.025 after the previous one in Keys order, which
            // also rejects reversed or duplicate positions.
            if(starts.Zip(starts.Skip(1),(a,b)=>b-a).Any(d=>d<.025)){plan.Status="Invalid scoreboard column order. Restore the WARDOGS layout.";return plan;}
            // The narrowest gap sets crop widths for all columns. For example, starts of 0.5,
            // 0.56, 0.62 and 0.70 give w = 0.06.
            double w=starts.Zip(starts.Skip(1),(a,b)=>b-a).Min();
            // With area.X 0.2, area.W 0.6 and a 1200 px image, 0.5 maps to (0.3 / 0.6) × 1200 =
            // 600.
            Func<double,double> screen=x=>(x-area.X)/area.W*image.Width;
            double nameLeft=.215,nameRight=.419;
            if(nameLeft<area.X||nameRight>area.X+area.W){plan.Status="Saved scoreboard area cuts off the player-name field.";return plan;}
            plan.Height=1260; // nine tiles of Step height
            using(var canvas=new Bitmap(plan.Width,plan.Height,PixelFormat.Format32bppArgb))
            {
                using(var g=Graphics.FromImage(canvas))
                {
                    g.Clear(Color.Black);g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                    // The name tile comes first, at canvas top 0, and uses the highlight's
                    // vertical span.
                    AddTile(g,image,Clip(image,screen(nameLeft),focus.Top,screen(nameRight)-screen(nameLeft),focus.Height),plan,"Name","Player");
                    foreach(string key in Keys)
                    {
                        double x=columns[key];
                        // Each header is cropped from the top of the scoreboard,
                        // above the highlighted row.
                        var header=Clip(image,screen(x-w*.42),0,screen(x+w*.6)-screen(x-w*.42),Math.Min(focus.Top-2,image.Height*.059));
                        // Value crops are narrower, from 0.22w left to 0.27w right of the start,
                        // and limited to the highlighted row.
                        var value=Clip(image,screen(x-w*.22),focus.Top,screen(x+w*.27)-screen(x-w*.22),focus.Height);
                        AddTile(g,image,header,plan,"Header",key);AddTile(g,image,value,plan,"Value",key);
                    }
                }
                // The canvas leaves this method only as PNG bytes.
                using(var ms=new MemoryStream()){canvas.Save(ms,ImageFormat.Png);plan.ImageBytes=ms.ToArray();}
            }
            plan.Ready=true;
            plan.Status="Highlighted row isolated. Checking the name, headers and numeric cells.";
            return plan;
        }
        /// <summary>
        /// Returns a tile's content words: those whose vertical centre lies in [Top, Bottom) and
        /// whose left edge is at least Origin − 3, ordered left to right. The x filter drops the
        /// name and header labels drawn at x = 20.
        /// </summary>
        private static List<Word> Words(OcrResult o,RowTile t) { return (o.Words ?? new List<Word>()).Where(w=>w.X>=Origin-3&&w.Y+w.H*0.5>=t.Top&&w.Y+w.H*0.5<t.Bottom).OrderBy(w=>w.X).ToList(); }
        private static string Text(List<Word> words) { return string.Join(" ",words.Select(w=>w.Text)); }
        /// <summary>
        /// Unlike Words, keeps words left of Origin so the right-aligned READ label is included,
        /// then requires the text to start with it; anything else comes back bracketed as raw text,
        /// which Counter rejects.
        /// </summary>
        private static string CellText(OcrResult o,RowTile t)
        {
            string raw=Text((o.Words ?? new List<Word>()).Where(w=>w.Y+w.H*0.5>=t.Top&&w.Y+w.H*0.5<t.Bottom).OrderBy(w=>w.X).ToList()).Trim();
            var printed=Regex.Match(raw,"^READ\\s*(.*)$",RegexOptions.IgnoreCase);
            return printed.Success ? printed.Groups[1].Value.Trim() : "[raw: "+raw+"]";
        }
        // Accepts only counts of one to four digits, mapping common OCR
        // confusions of 0 and 1.
        public static bool Counter(string raw,out int number)
        {
            // Whitespace is removed first, so "1 2" becomes 12; only a lone O/o or I/l/| is
            // remapped.
            string s=Regex.Replace(raw??"",@"\s","");if(s=="O"||s=="o")s="0";if(s=="I"||s=="l"||s=="|")s="1";
            number=0;
            // A sign, letters or more than four digits fail the pattern, and empty input fails
            // too, leaving number at 0.
            return Regex.IsMatch(s,"^[0-9]{1,4}$")&&int.TryParse(s,out number);
        }
        /// <summary>
        /// Fills Stats only for columns whose header names that key alone and whose cell passes
        /// Counter. Assists and Revives may stay absent, while Debug lists every tile's reading
        /// either way.
        /// </summary>
        public static TargetRowRead Parse(RowPlan plan,OcrResult o,string name)
        {
            var r=new TargetRowRead{Visible=plan!=null&&plan.Ready,Status=plan==null?"No row plan.":plan.Status,Debug=""};
            if(plan==null||!plan.Ready)return r;
            if(o==null||!o.Ok){r.Status="The isolated-row text reader returned no result.";return r;}
            var debug=new StringBuilder();
            // Single relies on Prepare creating exactly one tile of each kind and key.
            var nameTile=plan.Tiles.Single(t=>t.Kind=="Name");
            var nameWords=Words(o,nameTile);string resolvedName=Text(nameWords);
            debug.AppendLine("NAME: "+resolvedName);
            // Exact nickname comparison, not fuzzy similarity: "RECON_TEST99"
            // must not write counts to "RECON_TEST".
            if(!Util.HasPlayer(nameWords,name)){r.Status="Highlighted row found, but exact nickname was not read. Name read: "+resolvedName;r.Debug=debug.ToString();return r;}
            r.Matched=true;
            foreach(string key in Keys)
            {
                var header=Words(o,plan.Tiles.Single(t=>t.Kind=="Header"&&t.Key==key));
                string headerText=Text(header);
                string cell=CellText(o,plan.Tiles.Single(t=>t.Kind=="Value"&&t.Key==key));
                // A header is paired only if one word normalises to this key and none to another
                // key, so a crop spanning two headers is rejected.
                bool pairedHeader=header.Any(w=>Util.Normalize(w.Text)==key.ToLowerInvariant())
                    &&!header.Any(w=>Keys.Any(k=>k!=key&&Util.Normalize(w.Text)==k.ToLowerInvariant()));
                // Counter is evaluated again on the next line, so what reaches Stats matches
                // accepted.
                int number;bool accepted=pairedHeader&&Counter(cell,out number);
                if(pairedHeader&&Counter(cell,out number))r.Stats[key]=number;
                debug.AppendLine(key+" header: "+headerText+" | cell: "+(cell.Length==0?"[unreadable]":cell)+(accepted?"":" [not accepted]"));
            }
            // Kills and Deaths are required together; missing either one discards even accepted
            // Assists and Revives, so no partial totals leave this method.
            if(!r.Stats.ContainsKey("Kills")||!r.Stats.ContainsKey("Deaths")){r.Stats.Clear();r.Status="Your row was found; a kills/deaths header or number is unreadable. No totals assumed.";}
            else r.Status="Exact player row and separate stat cells read. Awaiting a second matching frame.";
            r.Debug=debug.ToString();
            return r;
        }
    }
    public static class RowChecks
    {
        /// <summary>
        /// Throws on the first failed condition, so later checks do not run and the report ends
        /// with the exception text.
        /// </summary>
        private static void Check(bool ok,string message,List<string> log){if(!ok)throw new Exception("FAIL: "+message);log.Add("PASS: "+message);}
        /// <summary>
        /// Builds recognised words for every tile: a READ label at x = 20 and one content word at x
        /// = 224, both 35 px tall at Top + 45, so their centres (Top + 62.5) fall inside the tile.
        /// The value is 1 for Deaths and 0 for every other key.
        /// </summary>
        private static OcrResult Fixture(RowPlan plan,string name)
        {
            var r=new OcrResult{Ok=true};
            foreach(var t in plan.Tiles)
            {
                r.Words.Add(new Word{Text="READ",X=20,Y=t.Top+45,W=70,H=35});
                string text=t.Kind=="Name"?name:t.Kind=="Header"?t.Key.ToUpperInvariant():(t.Key=="Deaths"?"1":"0");
                r.Words.Add(new Word{Text=text,X=224,Y=t.Top+45,W=100,H=35});
            }
            return r;
        }
        /// <summary>
        /// Writes the log to the report path in both outcomes and returns 0 when all checks pass, 5
        /// otherwise.
        /// </summary>
        public static int Run(string report)
        {
            var log=new List<string>();
            try
            {
                using(var bmp=new Bitmap(1200,850))
                {
                    using(var g=Graphics.FromImage(bmp))g.Clear(Color.Black);
                    Check(RowReader.FindHighlight(bmp).IsEmpty,"normal black background does not invent a highlighted row",log);
                    using(var g=Graphics.FromImage(bmp))using(var pen=new Pen(Color.FromArgb(195,156,33),3)){g.DrawLine(pen,12,400,1180,400);g.DrawLine(pen,12,448,1180,448);}
                    var focus=RowReader.FindHighlight(bmp);
                    Check(!focus.IsEmpty&&focus.Y>395&&focus.Y<409&&focus.Height>36,"wide gold borders isolate one row",log);
                    var plan=RowReader.Prepare(bmp,new LiveConfig().Board,2560,1440,LiveConfig.WardogsColumns());
                    Check(plan.Ready&&plan.Tiles.Count==9&&plan.Width<=2600&&plan.Height<=2600,"name, four real header crops and four real value crops fit the OCR canvas",log);
                    var o=Fixture(plan,"RECON_TEST");
                    var read=RowReader.Parse(plan,o,"RECON_TEST");
                    Check(read.Matched&&read.Stats.Count==4&&read.Stats["Kills"]==0&&read.Stats["Deaths"]==1,"isolated row reads zero kills and one death",log);
                    Check(RowReader.Parse(plan,o,"SomeoneElse").Stats.Count==0,"a different highlighted nickname cannot write our statistics",log);
                    Check(RowReader.Parse(plan,Fixture(plan,"RECON_TEST122"),"RECON_TEST").Stats.Count==0,"merged nickname and level are not accepted as an exact name",log);
                    // Removing the deaths number leaves only its label, so CellText returns an
                    // empty string.
                    var deathsTile=plan.Tiles.Single(t=>t.Kind=="Value"&&t.Key=="Deaths");o.Words.RemoveAll(w=>w.X>200&&w.Y>=deathsTile.Top&&w.Y<deathsTile.Bottom);
                    Check(RowReader.Parse(plan,o,"RECON_TEST").Stats.Count==0,"empty deaths cell stays unknown instead of becoming zero",log);
                    // Replaces the Kills header word with another key's name.
                    o=Fixture(plan,"RECON_TEST");var killsHeader=plan.Tiles.Single(t=>t.Kind=="Header"&&t.Key=="Kills");o.Words.Single(w=>w.X>200&&w.Y>=killsHeader.Top&&w.Y<killsHeader.Bottom).Text="ASSISTS";
                    Check(RowReader.Parse(plan,o,"RECON_TEST").Stats.Count==0,"wrong header cannot turn an adjacent column into kills",log);
                    // Leaves only the READ labels, so the name tile has no content word and the
                    // name match fails.
                    o=Fixture(plan,"RECON_TEST");o.Words.RemoveAll(w=>w.X>200);
                    Check(RowReader.Parse(plan,o,"RECON_TEST").Stats.Count==0,"printed layout aids alone never produce a player or statistics",log);
                    int n;
                    Check(RowReader.Counter("O",out n)&&n==0&&!RowReader.Counter("",out n)&&!RowReader.Counter("122a",out n)&&!RowReader.Counter("-1",out n),"numeric-cell normalization is constrained; blank, letters and negative numbers are rejected",log);
                    var stable=new StableReading();
                    var values=new Dictionary<string,int>{{"Kills",0},{"Deaths",1}};
                    var time=DateTime.UtcNow;
                    // Expects the same values at one timestamp to be rejected twice and accepted
                    // only once a later timestamp repeats them.
                    Check(!stable.Accept(values,time)&&!stable.Accept(values,time)&&stable.Accept(values,time.AddSeconds(1)),"two independent timestamped observations remain required",log);
                    // Round-trips a parsed row through the JSON serializer used for worker
                    // replies.
                    string serialized=Store.Json().Serialize(new LiveReply{Ok=true,TargetBoard=RowReader.Parse(plan,Fixture(plan,"RECON_TEST"),"RECON_TEST")});
                    var back=Store.Json().Deserialize<LiveReply>(serialized);
                    Check(back.TargetBoard.Stats["Deaths"]==1,"isolated-row result survives the worker protocol",log);
                }
                log.Add("All "+log.Count+" isolated-row checks passed. Synthetic tests; no player records changed.");
                File.WriteAllLines(report,log);return 0;
            }
            catch(Exception ex){log.Add(ex.ToString());File.WriteAllLines(report,log);return 5;}
        }
    }
}

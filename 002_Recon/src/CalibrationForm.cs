/*
 * A modal editor where the user drags rectangles over a screenshot to set the scoreboard and
 * kill-feed reading areas, and clicks to place column x-positions. Every position is kept as a
 * fraction from 0 to 1 of the image, not in pixels. The mouse handlers turn control coordinates
 * into those fractions through PictureRect and keep the drag in start, dragging and selection. Up
 * writes the result into Result, and PaintAreas redraws everything from Result whenever the
 * picture box is invalidated. The caller reads Result after the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Recon {
    public class CalibrationForm : Form {
        /// <summary>
        /// The form keeps its own copy of the source image, so the caller may dispose its bitmap;
        /// Dispose releases this copy.
        /// </summary>
        private readonly Bitmap bitmap;
        private PictureBox image;
        private ComboBox mode;
        private Label hint;
        /// <summary>
        /// The drag anchor and the live rectangle are in normalized image coordinates, not control
        /// pixels.
        /// </summary>
        private PointF start;
        private bool dragging;
        private RectangleF selection;
        public LiveConfig Result;
        public CalibrationForm(Bitmap source, LiveConfig cfg) {
            // The serialize and deserialize round trip gives an independent copy, so edits made
            // here reach cfg only if the caller takes Result.
            Result = Store.Json().Deserialize<LiveConfig>(Store.Json().Serialize(cfg));
            bitmap = new Bitmap(source);
            Text = "RECON reading areas | configure once for your HUD";
            Size = new Size(1200, 820); MinimumSize = new Size(850, 600);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20, 26, 34); ForeColor = Color.White;
            var top = new Panel { Dock = DockStyle.Top, Height = 100 }; Controls.Add(top);
            mode = new ComboBox { Location = new Point(16, 15), Size = new Size(280, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            // The item order is load-bearing: Up treats index 0 as board, 1 as feed, 2 as split,
            // and 3 to 7 as indexes into its Kills, Deaths, Assists, Score, Revives array.
            mode.Items.AddRange(new object[]{"Draw scoreboard area","Draw kill-feed area","Legacy divider (unused)","Kills column","Deaths column","Assists column","Score column","Revives column"}); mode.SelectedIndex = 0; top.Controls.Add(mode);
            hint = new Label { Location = new Point(16, 55), Size = new Size(1100, 42), Text="Drag around the scoreboard roster including the headers. Feed area must exclude chat. Columns are optional for icon-only headers." }; top.Controls.Add(hint);
            var reset = new Button{ Text="Reset areas", Location=new Point(315,13), Size=new Size(140,34) };
            // Reset restores fixed fractional defaults for both areas, the default column set and
            // a mid split, then repaints.
            reset.Click += delegate { Result.Board = new ReadArea(.155,.223,.69,.69); Result.Feed = new ReadArea(.008,.43,.4,.2); Result.Columns = LiveConfig.WardogsColumns(); Result.Split=.5; Result.LayoutVersion=1; image.Invalidate(); }; top.Controls.Add(reset);
            var bottom = new FlowLayoutPanel{ Dock=DockStyle.Bottom, Height=55, FlowDirection=FlowDirection.RightToLeft }; Controls.Add(bottom);
            var save = new Button{ Text="Save areas", Size=new Size(150,38), DialogResult=DialogResult.OK }; bottom.Controls.Add(save);
            var cancel = new Button{ Text="Cancel", Size=new Size(130,38), DialogResult=DialogResult.Cancel }; bottom.Controls.Add(cancel);
            AcceptButton=save; CancelButton=cancel;
            // BringToFront makes this fill-docked box lay out after the top and bottom panels, so
            // it takes only the space left between them.
            image = new PictureBox{ Dock=DockStyle.Fill, Image=bitmap, SizeMode=PictureBoxSizeMode.Zoom, BackColor=Color.Black }; Controls.Add(image); image.BringToFront();
            image.MouseDown += Down; image.MouseMove += MoveSelection; image.MouseUp += Up; image.Paint += PaintAreas;
        }
        /// <summary>
        /// This is the letterboxed rectangle the Zoom mode draws into. For a 1920x1080 image in a
        /// 1200x680 box, s=min(0.625,0.63)=0.625, giving 1200x675 offset 2.5 px down.
        /// </summary>
        RectangleF PictureRect() { float s=Math.Min(image.Width/(float)bitmap.Width, image.Height/(float)bitmap.Height); var w=bitmap.Width*s; var h=bitmap.Height*s; return new RectangleF((image.Width-w)/2, (image.Height-h)/2,w,h); }
        /// <summary>
        /// The result is clamped to 0..1, so dragging past the image edge pins the point to that
        /// edge.
        /// </summary>
        PointF PointAt(Point p){ var r=PictureRect(); return new PointF(Math.Max(0,Math.Min(1,(p.X-r.X)/r.Width)), Math.Max(0,Math.Min(1,(p.Y-r.Y)/r.Height))); }
        void Down(object s, MouseEventArgs e){ if(e.Button!=MouseButtons.Left || !PictureRect().Contains(e.Location))return; start=PointAt(e.Location); dragging=true; selection=new RectangleF(start.X,start.Y,0,0); }
        /// <summary>
        /// Taking min and abs keeps width and height non-negative whatever direction the user
        /// drags.
        /// </summary>
        void MoveSelection(object s, MouseEventArgs e){ if(!dragging)return; var p=PointAt(e.Location); selection=new RectangleF(Math.Min(start.X,p.X),Math.Min(start.Y,p.Y),Math.Abs(p.X-start.X),Math.Abs(p.Y-start.Y)); image.Invalidate(); }
        /// <summary>
        /// Area modes ignore rectangles under 2% of the image in either dimension. Choosing a new
        /// feed resets Split to .5. Split is the click's fraction across the feed, clamped to
        /// .1..9: with feed X .008 and W .4, a click at .208 gives .5. Column modes store the click
        /// x as a fraction of the whole image, not of the board.
        /// </summary>
        void Up(object s, MouseEventArgs e){ if(!dragging)return; MoveSelection(s,e); dragging=false; var p=PointAt(e.Location); if(mode.SelectedIndex<2 && selection.Width>=.02 && selection.Height>=.02){ var area=new ReadArea(selection.X,selection.Y,selection.Width,selection.Height); if(mode.SelectedIndex==0)Result.Board=area; else { Result.Feed=area; Result.Split=.5; } } else if(mode.SelectedIndex==2)Result.Split=Math.Max(.1,Math.Min(.9,(p.X-Result.Feed.X)/Result.Feed.W)); else if(mode.SelectedIndex>=3){ var names=new[]{"Kills","Deaths","Assists","Score","Revives"}; Result.Columns[names[mode.SelectedIndex-3]]=p.X; } selection=RectangleF.Empty; image.Invalidate(); hint.Text="Saved in preview. Orange = scoreboard, cyan = kill feed. Feed separator is estimated separately for each line; no fixed divider is used. Click Save areas when finished."; }
        /// <summary>
        /// Fractions are mapped back through PictureRect. Column lines span only the board's
        /// height, but their labels sit at the top of the image.
        /// </summary>
        void PaintAreas(object s, PaintEventArgs e){ var r=PictureRect(); Action<ReadArea,Color> draw=(area,color)=>{ using(var p=new Pen(color,2)) e.Graphics.DrawRectangle(p, r.X+(float)area.X*r.Width, r.Y+(float)area.Y*r.Height, (float)area.W*r.Width, (float)area.H*r.Height); }; draw(Result.Board,Color.Orange); draw(Result.Feed,Color.Cyan); float x=r.X+(float)(Result.Feed.X+Result.Feed.W*Result.Split)*r.Width; using(var p=new Pen(Color.Cyan,2)) e.Graphics.DrawLine(p,x,r.Y+(float)Result.Feed.Y*r.Height,x,r.Y+(float)(Result.Feed.Y+Result.Feed.H)*r.Height); foreach(var c in Result.Columns){ float cx=r.X+(float)c.Value*r.Width; using(var p=new Pen(Color.Lime,1)) e.Graphics.DrawLine(p,cx,r.Y+(float)Result.Board.Y*r.Height,cx,r.Y+(float)(Result.Board.Y+Result.Board.H)*r.Height); e.Graphics.DrawString(c.Key, Font, Brushes.Lime, cx+2, r.Y+8); } if(dragging && !selection.IsEmpty)using(var p=new Pen(Color.White,2)) e.Graphics.DrawRectangle(p,r.X+selection.X*r.Width,r.Y+selection.Y*r.Height,selection.Width*r.Width,selection.Height*r.Height); }
        protected override void Dispose(bool disposing){ if(disposing)bitmap.Dispose(); base.Dispose(disposing); }
    }
}

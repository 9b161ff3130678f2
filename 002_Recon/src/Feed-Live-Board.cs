/*
 * Plain data holders for a feed reader: a plan with a PNG canvas, its tiles and per-line crop
 * rectangles, each parsed entry with killer and victim fields, and the overall read result. None
 * of them carries logic.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Drawing;using System.Drawing.Drawing2D;using System.Drawing.Imaging;using System.IO;using System.Linq;using System.Net.Http;using System.Runtime.InteropServices;using System.Security.Principal;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Web.Script.Serialization;using System.Windows.Forms;
namespace Recon
{
    public sealed class FeedTile{public int Index;public int Top;public int Bottom;public string Side;}
    public sealed class FeedLinePlan{public int Index;public double Y;public string Icon;public Rectangle Killer;public Rectangle Victim;public Rectangle Separator;}
    public sealed class FeedPlan
    {
        /// <summary>
        /// Width defaults to 1600, while Height, Ready and ImageBytes stay unset until whoever
        /// builds the plan fills them.
        /// </summary>
        public bool Ready;public string Status;public byte[] ImageBytes;public int Width=1600;public int Height;
        /// <summary>
        /// Tiles and Lines start as empty lists, never null.
        /// </summary>
        public List<FeedTile> Tiles=new List<FeedTile>();public List<FeedLinePlan> Lines=new List<FeedLinePlan>();
    }
    public sealed class FeedEntry
    {
        public string Killer,Victim,Kind,Text,Icon,Key;public double Y;public bool Relevant,Ambiguous;
    }
    /// <summary>
    /// Entries starts as an empty list.
    /// </summary>
    public sealed class TargetFeedRead{public string Status,Debug;public int VisibleRows;public List<FeedEntry> Entries=new List<FeedEntry>();}
}

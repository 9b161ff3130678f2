/*
 * Plain data holders with no behavior: RowPlan carries prepared image bytes, its size with a
 * default width of 1600, and its row tiles; TargetRowRead carries the visibility, match, status
 * and stats of one row read.
 */
using System.Net.Http;
using System.Windows.Forms;

namespace Recon {
    public class RowTile { public string Kind, Key; public int Top, Bottom; }
    public class RowPlan {
        public bool Ready;
        public string Status;
        public byte[] ImageBytes;
        public int Height;
        public int Width = 1600;
        public System.Collections.Generic.List<RowTile> Tiles = new System.Collections.Generic.List<RowTile>();
    }
    public class TargetRowRead {
        public bool Visible;
        public bool Matched;
        public string Status;
        public string Debug;
        public System.Collections.Generic.Dictionary<string,int> Stats=new System.Collections.Generic.Dictionary<string,int>();
    }
}

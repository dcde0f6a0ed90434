using System;
using System.Drawing;

namespace ClipStock
{
    // 一覧（ClipList）の行のクリック。Index は行の番号（行の外なら -1）、Location は一覧の中の座標
    public class RowEventArgs : EventArgs
    {
        public readonly int Index;
        public readonly Point Location;

        public RowEventArgs(int index, Point location)
        {
            Index = index;
            Location = location;
        }
    }
}

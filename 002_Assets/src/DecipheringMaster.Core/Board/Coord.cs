namespace DecipheringMaster.Board
{
    /// <summary>棋盘格坐标（列 X，行 Y，从 0 开始）。</summary>
    public readonly struct Coord
    {
        public int X { get; }
        public int Y { get; }

        public Coord(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>物品占用的格子尺寸（宽 × 高）。</summary>
    public readonly struct GridSize
    {
        public int Width { get; }
        public int Height { get; }

        public GridSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public override string ToString()
        {
            return Width + "x" + Height;
        }
    }
}

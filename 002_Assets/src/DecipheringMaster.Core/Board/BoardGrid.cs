using System.Collections.Generic;
using DecipheringMaster.Items;

namespace DecipheringMaster.Board
{
    /// <summary>
    /// 一局的物品棋盘：宽高与已放置的物品，物品互不重叠。
    /// </summary>
    public sealed class BoardGrid
    {
        private readonly List<PlacedItem> _items = new List<PlacedItem>();
        private readonly bool[,] _occupied;

        public int Width { get; }
        public int Height { get; }

        public IReadOnlyList<PlacedItem> Items => _items;

        /// <summary>仍可被翻开（可用且未翻开）的物品数。</summary>
        public int AvailableItemCount
        {
            get
            {
                int count = 0;
                foreach (PlacedItem item in _items)
                {
                    if (item.IsAvailable && !item.IsRevealed)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        public BoardGrid(int width, int height)
        {
            Width = width;
            Height = height;
            _occupied = new bool[width, height];
        }

        /// <summary>新一局复用棋盘时把所有物品盖回去。</summary>
        public void ResetReveals()
        {
            foreach (PlacedItem item in _items)
            {
                item.Hide();
            }
        }

        internal bool CanPlace(GridSize size, Coord origin)
        {
            for (int y = origin.Y; y < origin.Y + size.Height; y++)
            {
                for (int x = origin.X; x < origin.X + size.Width; x++)
                {
                    if (_occupied[x, y])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        internal void Add(PlacedItem item)
        {
            foreach (Coord c in item.OccupiedCells)
            {
                _occupied[c.X, c.Y] = true;
            }

            _items.Add(item);
        }
    }
}

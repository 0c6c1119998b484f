/*
 * Tracks one item placed on the board: its definition, top-left origin, footprint and score, plus
 * revealed and available flags that other code toggles. OccupiedCells and Covers both derive the
 * footprint from Origin and Size, and TryGetDefinition hands out the definition only while the
 * item is revealed.
 */
using System.Collections.Generic;
using DecipheringMaster.Board;

namespace DecipheringMaster.Items
{
    /// <summary>
    /// 已放置在棋盘上的物品，记录位置、尺寸、翻开状态与分数。
    /// </summary>
    public sealed class PlacedItem
    {
        private readonly ItemDefinition _definition;
        internal ItemDefinition Definition => _definition;

        public Coord Origin { get; }
        public GridSize Size { get; }
        public bool IsRevealed { get; private set; }
        public bool IsAvailable { get; private set; } = true;

        public int Score { get; }
        public ItemRarity SearchRarity => _definition.Rarity;
        public LimitedItemKind LimitedKind => _definition.LimitedKind;
        public bool IsLimitedItem => _definition.IsTimeLimited;

        /// <summary>
        /// Score is stored as given and may differ from the definition's own score.
        /// </summary>
        public PlacedItem(ItemDefinition definition, GridSize size, Coord origin, int score)
        {
            _definition = definition;
            Size = size;
            Origin = origin;
            Score = score;
        }

        public PlacedItem(ItemDefinition definition, GridSize size, Coord origin)
            : this(definition, size, origin, definition.Score)
        {
        }

        public IEnumerable<Coord> OccupiedCells
        {
            get
            {
                // Rows are outer and columns inner, so origin (2,1) with size 2×2 yields (2,1),
                // (3,1), (2,2), (3,2). The cells are recomputed on each enumeration.
                for (int dy = 0; dy < Size.Height; dy++)
                for (int dx = 0; dx < Size.Width; dx++)
                    yield return new Coord(Origin.X + dx, Origin.Y + dy);
            }
        }

        /// <summary>
        /// Bounds are half-open to match OccupiedCells, so in that example (4,1) is not covered.
        /// </summary>
        public bool Covers(Coord c)
            => c.X >= Origin.X && c.X < Origin.X + Size.Width
            && c.Y >= Origin.Y && c.Y < Origin.Y + Size.Height;

        public void Reveal()
        {
            IsRevealed = true;
        }

        public void Hide()
        {
            IsRevealed = false;
        }

        internal void SetAvailable(bool available)
        {
            IsAvailable = available;
        }

        /// <summary>
        /// 仅当物品已翻开时可读。
        /// </summary>
        public bool TryGetDefinition(out ItemDefinition definition)
        {
            // SearchRarity, LimitedKind and IsLimitedItem read the definition whatever this flag
            // says; only this method withholds it.
            definition = IsRevealed ? _definition : null;
            return IsRevealed;
        }
    }
}

using System;
using System.Collections.Generic;
using DecipheringMaster.Board;
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;

namespace DecipheringMaster.Decryption
{
    /// <summary>破译成功后为赢家挑选要翻开的物品。</summary>
    public interface IRevealTargetSelector
    {
        IReadOnlyList<PlacedItem> SelectTargets(BoardGrid board, LiveMessage winner, int count);
    }

    /// <summary>翻开方式，与 settings.json 中的 RevealMode 数值一致。</summary>
    public enum RevealMode
    {
        Random = 0,
        Sequential = 1,
    }

    /// <summary>从未翻开的物品中随机挑选。</summary>
    public sealed class RandomHiddenItemSelector : IRevealTargetSelector
    {
        private readonly Random _random;

        public RandomHiddenItemSelector(Random random)
        {
            _random = random ?? throw new ArgumentNullException(nameof(random));
        }

        public IReadOnlyList<PlacedItem> SelectTargets(BoardGrid board, LiveMessage winner, int count)
        {
            return HiddenItems.Take(_random, HiddenItems.Of(board), count, int.MaxValue);
        }
    }

    /// <summary>按棋盘顺序（从上到下、从左到右）翻开：每次在剩余未翻开物品的前 window 件中随机取一件。</summary>
    public sealed class SequentialItemSelector : IRevealTargetSelector
    {
        private readonly Random _random;
        private readonly int _window;

        public SequentialItemSelector(Random random, int window)
        {
            _random = random ?? throw new ArgumentNullException(nameof(random));
            _window = Math.Max(1, window);
        }

        public IReadOnlyList<PlacedItem> SelectTargets(BoardGrid board, LiveMessage winner, int count)
        {
            List<PlacedItem> hidden = HiddenItems.Of(board);
            hidden.Sort((a, b) => a.Origin.Y != b.Origin.Y ? a.Origin.Y.CompareTo(b.Origin.Y) : a.Origin.X.CompareTo(b.Origin.X));
            return HiddenItems.Take(_random, hidden, count, _window);
        }
    }

    internal static class HiddenItems
    {
        public static List<PlacedItem> Of(BoardGrid board)
        {
            var hidden = new List<PlacedItem>();
            if (board == null)
            {
                return hidden;
            }

            foreach (PlacedItem item in board.Items)
            {
                if (item.IsAvailable && !item.IsRevealed)
                {
                    hidden.Add(item);
                }
            }

            return hidden;
        }

        /// <summary>每次在剩余物品的前 window 件中随机取一件，直到取满 count 件或取完。</summary>
        public static List<PlacedItem> Take(Random random, List<PlacedItem> hidden, int count, int window)
        {
            var targets = new List<PlacedItem>();
            while (targets.Count < count && hidden.Count > 0)
            {
                int index = random.Next(Math.Min(window, hidden.Count));
                targets.Add(hidden[index]);
                hidden.RemoveAt(index);
            }

            return targets;
        }
    }
}

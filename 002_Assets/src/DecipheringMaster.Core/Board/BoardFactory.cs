using System;
using System.Collections.Generic;
using DecipheringMaster.Items;

namespace DecipheringMaster.Board
{
    /// <summary>
    /// 按稀有度权重从物品目录抽取物品，不重叠地摆到新棋盘上。
    /// </summary>
    public sealed class BoardFactory
    {
        private const int MaxDrawsPerItem = 50;

        private readonly ItemCatalog _catalog;
        private readonly Random _random;

        public BoardFactory(ItemCatalog catalog, Random random)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _random = random ?? throw new ArgumentNullException(nameof(random));
        }

        /// <summary>
        /// 生成棋盘：最多 itemCount 件物品（含强制出现的限定物品），
        /// 只抽分数不低于 minItemScore 且 availability 允许的定义；每件的分数在定义的 MinScore..MaxScore 内随机。
        /// </summary>
        public BoardGrid Create(
            int width,
            int height,
            int itemCount,
            int minItemScore,
            ItemRarityWeights rarityWeights,
            Func<ItemDefinition, bool> availability,
            LimitedItemKind? forcedLimited)
        {
            var board = new BoardGrid(width, height);

            if (forcedLimited.HasValue && forcedLimited.Value != LimitedItemKind.None)
            {
                foreach (ItemDefinition definition in _catalog.Items)
                {
                    if (definition.LimitedKind == forcedLimited.Value)
                    {
                        TryPlace(board, definition);
                        break;
                    }
                }
            }

            var candidates = new List<ItemDefinition>();
            foreach (ItemDefinition definition in _catalog.Items)
            {
                if (definition.MinScore >= minItemScore && (availability == null || availability(definition)))
                {
                    candidates.Add(definition);
                }
            }

            int draws = itemCount * MaxDrawsPerItem;
            while (board.Items.Count < itemCount && draws-- > 0)
            {
                ItemDefinition definition = Draw(candidates, rarityWeights);
                if (definition == null)
                {
                    break;
                }

                TryPlace(board, definition);
            }

            return board;
        }

        /// <summary>先按稀有度权重抽档（只算候选中出现的档），再在该档内等概率抽一件。</summary>
        private ItemDefinition Draw(List<ItemDefinition> candidates, ItemRarityWeights rarityWeights)
        {
            if (rarityWeights == null || !rarityWeights.HasAnyPositiveWeight)
            {
                return candidates.Count == 0 ? null : candidates[_random.Next(candidates.Count)];
            }

            var rarities = new List<ItemRarity>();
            int total = 0;
            foreach (ItemDefinition definition in candidates)
            {
                if (!rarities.Contains(definition.Rarity))
                {
                    rarities.Add(definition.Rarity);
                    total += rarityWeights.GetWeight(definition.Rarity);
                }
            }

            if (total <= 0)
            {
                return null;
            }

            int roll = _random.Next(total);
            foreach (ItemRarity rarity in rarities)
            {
                roll -= rarityWeights.GetWeight(rarity);
                if (roll < 0)
                {
                    var inTier = candidates.FindAll(d => d.Rarity == rarity);
                    return inTier[_random.Next(inTier.Count)];
                }
            }

            return null;
        }

        private void TryPlace(BoardGrid board, ItemDefinition definition)
        {
            var origins = new List<Coord>();
            for (int y = 0; y + definition.Size.Height <= board.Height; y++)
            {
                for (int x = 0; x + definition.Size.Width <= board.Width; x++)
                {
                    var origin = new Coord(x, y);
                    if (board.CanPlace(definition.Size, origin))
                    {
                        origins.Add(origin);
                    }
                }
            }

            if (origins.Count == 0)
            {
                return;
            }

            int score = _random.Next(definition.MinScore, definition.MaxScore + 1);
            board.Add(new PlacedItem(definition, definition.Size, origins[_random.Next(origins.Count)], score));
        }
    }
}

using System;
using System.Collections.Generic;
using DecipheringMaster.Items;

namespace DecipheringMaster.Game
{
    /// <summary>拆箱：从目录随机取若干件物品，按总价值定局档。</summary>
    public static class UnboxLootGenerator
    {
        public enum RoundTier
        {
            Normal,
            Rare,
            Rich,
            Ultimate,

            // 拆箱界面的叫法。
            JackPot = Rich,
            Supreme = Ultimate,
        }

        public readonly struct LootItem
        {
            public ItemDefinition Definition { get; }
            public int Value { get; }

            public LootItem(ItemDefinition definition, int value)
            {
                Definition = definition;
                Value = value;
            }
        }

        public readonly struct UnboxResult
        {
            public IReadOnlyList<LootItem> Items { get; }
            public int TotalValue { get; }
            public RoundTier Tier { get; }

            public UnboxResult(IReadOnlyList<LootItem> items, int totalValue, RoundTier tier)
            {
                Items = items;
                TotalValue = totalValue;
                Tier = tier;
            }
        }

        public static UnboxResult Generate(Random random, ItemCatalog catalog, int count)
        {
            var items = new List<LootItem>(count);
            int total = 0;
            for (int i = 0; i < count && catalog.Items.Count > 0; i++)
            {
                ItemDefinition definition = catalog.Items[random.Next(catalog.Items.Count)];
                int value = random.Next(definition.MinScore, definition.MaxScore + 1);
                items.Add(new LootItem(definition, value));
                total += value;
            }

            RoundTier tier = total >= 500000 ? RoundTier.Ultimate
                : total >= 200000 ? RoundTier.Rich
                : total >= 80000 ? RoundTier.Rare
                : RoundTier.Normal;
            return new UnboxResult(items, total, tier);
        }
    }
}

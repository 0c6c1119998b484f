using DecipheringMaster.Board;

namespace DecipheringMaster.Items
{
    public sealed class ItemDefinition
    {
        public string Id { get; }
        public string DisplayName { get; }
        public int Score { get; }
        public int MinScore { get; }
        public int MaxScore { get; }
        public string ValueText { get; }
        public ItemRarity Rarity { get; }
        public string RarityLabel { get; }
        public GridSize Size { get; }
        public string ImageResourcePath { get; }
        public LimitedItemKind LimitedKind { get; }

        public bool IsTimeLimited => LimitedKind != LimitedItemKind.None;

        public ItemDefinition(
            string id,
            string displayName,
            int score,
            string valueText,
            ItemRarity rarity,
            string rarityLabel,
            int width,
            int height,
            string imageResourcePath,
            int minScore = 0,
            int maxScore = 0,
            LimitedItemKind limitedItemKind = LimitedItemKind.None)
        {
            Id = id;
            DisplayName = displayName;
            Score = score;
            MinScore = minScore > 0 ? minScore : score;
            MaxScore = maxScore > 0 ? maxScore : score;
            if (MaxScore < MinScore)
            {
                var swap = MinScore;
                MinScore = MaxScore;
                MaxScore = swap;
            }

            ValueText = valueText;
            Rarity = rarity;
            RarityLabel = rarityLabel;
            Size = new GridSize(width, height);
            ImageResourcePath = imageResourcePath;
            LimitedKind = limitedItemKind;
        }

        public override string ToString()
            => $"{DisplayName}({Id},{ValueText},{RarityLabel},{Size})";
    }
}

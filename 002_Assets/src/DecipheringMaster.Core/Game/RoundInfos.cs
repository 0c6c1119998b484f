using System.Collections.Generic;
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;

namespace DecipheringMaster.Game
{
    public readonly struct RoundInfo
    {
        /// <summary>局次，从 1 开始。</summary>
        public int RoundIndex { get; }

        public RoundInfo(int roundIndex, int password, int attemptCount)
        {
            RoundIndex = roundIndex;
        }
    }

    /// <summary>某位观众本局解出的槽位数与分得的哈夫币。</summary>
    public sealed class ContributionEntry
    {
        public string UserId { get; }
        public string UserName { get; set; }
        public int SlotsCracked { get; set; }
        public long Coins { get; }

        public ContributionEntry(string userId, string userName, int slotsCracked, long coins)
        {
            UserId = userId;
            UserName = userName;
            SlotsCracked = slotsCracked;
            Coins = coins;
        }
    }

    /// <summary>一局结算：总价值按解出槽位数分给各解密者。</summary>
    public readonly struct SettlementInfo
    {
        public IReadOnlyList<ContributionEntry> Contributions { get; }

        public SettlementInfo(string password, int totalValue, UnboxLootGenerator.RoundTier tier, IReadOnlyList<ContributionEntry> contributions, RoundInfo round)
        {
            Contributions = contributions;
        }
    }

    /// <summary>赢家翻开的物品及其分数合计。</summary>
    public readonly struct RevealInfo
    {
        public RevealInfo(IReadOnlyList<PlacedItem> items, int score, LiveMessage winner, int remainingPicks, RoundInfo round)
        {
        }
    }

    public readonly struct UnboxInfo
    {
        public UnboxLootGenerator.UnboxResult Loot { get; }

        public UnboxInfo(UnboxLootGenerator.UnboxResult loot, RoundInfo round)
        {
            Loot = loot;
        }
    }
}

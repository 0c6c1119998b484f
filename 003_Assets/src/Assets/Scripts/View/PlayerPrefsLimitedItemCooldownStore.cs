/*
 * Tracks limited items in PlayerPrefs with two rules that callers combine. The cooldown records
 * the round in which each limited kind was last obtained and blocks it until more than
 * CooldownRounds rounds have passed. The pity streak counts consecutive item boards that lacked a
 * limited item, and reports a forced spawn once the streak reaches the threshold.
 */
using System.Globalization;
using DecipheringMaster.Items;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 限定道具抽中后的冷却存档。规则：距离上次抽中超过 CooldownRounds 局方可再现。
    /// 保底（<see cref="PityMissThreshold"/>）：若连续未出限定道具的次数达到阈值，则强制出现一件。
    /// </summary>
    public sealed class PlayerPrefsLimitedItemCooldownStore
    {
        /// <summary>抽中后至少要再过这么多局，才会再次允许抽到该限定道具。</summary>
        public const int CooldownRounds = 3;
        /// <summary>连续达到该次数仍未出限定道具 ⇒ 保底必出一件。</summary>
        public const int PityMissThreshold = 3;

        const string OceanTearKey = "dm.limitedItem.oceanTear.lastRound.v2";
        const string HeartOfAfricaKey = "dm.limitedItem.heartOfAfrica.lastRound.v2";
        const string PityMissStreakKey = "dm.limitedItem.pityMissStreak.v1";

        public bool CanAppear(ItemDefinition item, int currentRoundIndex)
        {
            if (item == null || !item.IsTimeLimited) return true;
            return CanAppearKind(item.LimitedKind, currentRoundIndex);
        }

        public bool CanAppearKind(LimitedItemKind kind, int currentRoundIndex)
        {
            // Kinds with no record, including kinds that have no key, may appear at once.
            if (kind == LimitedItemKind.None) return true;
            if (!TryGetLastObtainedRound(kind, out int last)) return true;
            // 上次抽中到现在已超过 CooldownRounds 局 → 可再抽
            return currentRoundIndex - last > CooldownRounds;
        }

        /// <summary>连续未出限定道具的次数已达保底阈值 ⇒ 本次强制出一件限定道具。</summary>
        public bool ShouldForcePitySpawn() => GetPityMissStreak() >= PityMissThreshold;

        public int GetPityMissStreak() => PlayerPrefs.GetInt(PityMissStreakKey, 0);

        /// <summary>每次生成道具板后记一笔：出了限定道具清零，未出 +1。</summary>
        public void RecordLimitedBoardSpawn(bool spawned)
        {
            // A spawn resets the streak; a miss adds one, so three misses in a row make
            // ShouldForcePitySpawn true.
            PlayerPrefs.SetInt(PityMissStreakKey, spawned ? 0 : GetPityMissStreak() + 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// 记录某条目抽中当局局次（用于冷却）。
        /// 非限定或无效局次不会落盘。
        /// </summary>
        public void RecordObtained(ItemDefinition item, int roundIndex)
        {
            // Round indexes below 1 are dropped, which matches the read side treating such values
            // as unset.
            if (item == null || !item.IsTimeLimited || roundIndex < 1) return;
            string k = GetKey(item.LimitedKind);
            if (string.IsNullOrEmpty(k)) return;
            PlayerPrefs.SetString(k, roundIndex.ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.Save();
        }

        private static bool TryGetLastObtainedRound(LimitedItemKind kind, out int roundIndex)
        {
            string k = GetKey(kind);
            // The round is stored as an invariant-culture string. Unknown kinds skip the lookup,
            // and values that fail to parse or fall below 1 count as no record.
            string s = string.IsNullOrEmpty(k) ? null : PlayerPrefs.GetString(k, null);
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out roundIndex) && roundIndex >= 1)
            {
                return true;
            }
            roundIndex = 0;
            return false;
        }

        private static string GetKey(LimitedItemKind kind)
        {
            switch (kind)
            {
                case LimitedItemKind.OceanTear: return OceanTearKey;
                case LimitedItemKind.HeartOfAfrica: return HeartOfAfricaKey;
                default: return null;
            }
        }
    }
}

using System.Collections.Generic;

namespace DecipheringMaster.Leaderboards
{
    /// <summary>排行榜的持久化存储。</summary>
    public interface ILeaderboardStore
    {
        IReadOnlyList<LeaderboardEntry> Load();

        void Save(IReadOnlyList<LeaderboardEntry> entries);

        void Clear();
    }
}

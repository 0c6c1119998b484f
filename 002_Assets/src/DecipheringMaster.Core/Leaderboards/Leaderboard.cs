using System;
using System.Collections.Generic;

namespace DecipheringMaster.Leaderboards
{
    [Serializable]
    public sealed class LeaderboardEntry
    {
        public string UserId;
        public string UserName;
        public int Score;

        public LeaderboardEntry() { }

        public LeaderboardEntry(string userId, string userName, int score)
        {
            UserId = userId;
            UserName = userName;
            Score = score;
        }
    }

    public sealed class Leaderboard
    {
        private readonly Dictionary<string, LeaderboardEntry> _byUser = new Dictionary<string, LeaderboardEntry>();

        public int Add(string userId, string userName, int score)
        {
            if (string.IsNullOrEmpty(userId))
                return 0;

            if (!_byUser.TryGetValue(userId, out var entry))
            {
                entry = new LeaderboardEntry(userId, userName, 0);
                _byUser[userId] = entry;
            }

            if (!string.IsNullOrEmpty(userName))
                entry.UserName = userName;

            entry.Score += score;
            return entry.Score;
        }

        public IReadOnlyList<LeaderboardEntry> Top(int n)
        {
            var list = new List<LeaderboardEntry>(_byUser.Values);
            list.Sort((a, b) => b.Score.CompareTo(a.Score));
            if (n >= 0 && list.Count > n)
                list.RemoveRange(n, list.Count - n);
            return list;
        }

        public IReadOnlyList<LeaderboardEntry> Snapshot()
        {
            return new List<LeaderboardEntry>(_byUser.Values);
        }

        public void LoadFrom(IEnumerable<LeaderboardEntry> entries)
        {
            _byUser.Clear();
            if (entries == null)
                return;

            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrEmpty(e.UserId))
                    continue;
                _byUser[e.UserId] = new LeaderboardEntry(e.UserId, e.UserName, e.Score);
            }
        }

        public void Clear() => _byUser.Clear();
    }
}

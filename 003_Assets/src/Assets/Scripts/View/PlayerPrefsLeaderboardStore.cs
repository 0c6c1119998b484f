/*
 * Persists the leaderboard between sessions as one JSON string under a single PlayerPrefs key,
 * wrapping the list in an object because JsonUtility cannot serialize a bare root array.
 */
using System.Collections.Generic;
using DecipheringMaster.Leaderboards;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 排行榜的跨局持久化：用 PlayerPrefs 把整张榜序列化为一段 JSON 保存。
    /// 用 JsonUtility（无额外依赖；只需在具体类上挂 [Serializable]，见
    /// LeaderboardEntry）。UI 不知道这个类在用 PlayerPrefs —— view 层的
    /// 装配点把它以 ILeaderboardStore 注入；换 PlayFab 只换这个实现。
    /// </summary>
    public sealed class PlayerPrefsLeaderboardStore : ILeaderboardStore
    {
        private const string DefaultKey = "deciphering_leaderboard_v1";
        private readonly string _key;

        public PlayerPrefsLeaderboardStore(string key = DefaultKey)
        {
            // A null or empty key falls back to the default key.
            _key = string.IsNullOrEmpty(key) ? DefaultKey : key;
        }

        public IReadOnlyList<LeaderboardEntry> Load()
        {
            string json = PlayerPrefs.GetString(_key, string.Empty);
            // A missing key returns an empty list. A parse failure also returns an empty list
            // after a warning, and the next Save overwrites the bad string.
            if (string.IsNullOrEmpty(json)) return new List<LeaderboardEntry>();
            try
            {
                Wrapper w = JsonUtility.FromJson<Wrapper>(json);
                return w?.entries ?? new List<LeaderboardEntry>();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("排行榜存档解析失败,按空处理:" + ex.Message);
                return new List<LeaderboardEntry>();
            }
        }

        public void Save(IReadOnlyList<LeaderboardEntry> entries)
        {
            Wrapper w = new Wrapper();
            // Null entries save an empty wrapper; PlayerPrefs.Save then writes the change to disk
            // at once.
            if (entries != null) w.entries.AddRange(entries);
            PlayerPrefs.SetString(_key, JsonUtility.ToJson(w));
            PlayerPrefs.Save();
        }

        public void Clear()
        {
            PlayerPrefs.DeleteKey(_key);
            PlayerPrefs.Save();
        }

        /// <summary>必须要有一层像样的容器:JsonUtility 不支持根为数组的 JSON。</summary>
        [System.Serializable]
        private sealed class Wrapper
        {
            public List<LeaderboardEntry> entries = new List<LeaderboardEntry>();
        }
    }
}

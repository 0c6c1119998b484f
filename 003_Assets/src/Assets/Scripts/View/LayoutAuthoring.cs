/*
 * Holds a normalized override rectangle for each of a fixed set of portrait UI slots, and lets
 * rendering code swap its computed pixel rect for that override. Awake makes the instance the
 * static current one, appends any missing keys, and then reapplies overrides saved as JSON in
 * PlayerPrefs. Resolve reads the current instance, scales the override to screen pixels, and falls
 * back to the default rect when there is no instance, no override, a NaN value, or a side under 8
 * pixels. SetPixelRuntime and ResetRuntime edit the regions in memory, and SaveRuntime persists
 * the whole array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DecipheringMaster.View
{
    [DisallowMultipleComponent]
    public sealed class LayoutAuthoring : MonoBehaviour
    {
        // 「逐个元素的布局与覆盖」:每一格记下覆盖框(0..1)。
        // Resolve 在渲染前用它替换掉自动算法给的位置。

        // key 常量
        public const string Leaderboard = "leaderboard";
        public const string Guide = "guide";
        public const string Board = "board";
        public const string Feed = "feed";
        public const string Password = "password";
        public const string ChatResult = "chatResult";
        /// <summary>
        /// The order here sets the default region order and the order in which EnsureRegionsRuntime
        /// appends missing keys.
        /// </summary>
        public static readonly string[] Keys = { Leaderboard, Guide, Board, Feed, Password, ChatResult };

        /// <summary>
        /// Any key not listed falls through and is used as its own label.
        /// </summary>
        public static string LabelOf(string key) => key switch
        {
            Leaderboard => "排行榜",
            Guide => "礼物说明",
            Board => "棋盘",
            Feed => "自动破译滚动",
            Password => "密码滚轮",
            ChatResult => "破译结果条",
            _ => key,
        };

        public const float DesignWidth = 720f;
        public const float DesignHeight = 1280f;

        [SerializeField]
        [Tooltip("各元素的外框覆盖。overridden=false 的元素沿用 PortraitLayout 默认算法。建议用 Scene 视图里的把手编辑,而非直接改这里。")]
        private Region[] _regions = CreateDefaultRegions();

        // ---------- 运行时 API ----------

        private static LayoutAuthoring _current;
        public static LayoutAuthoring Current => _current;

        [Serializable]
        public struct Region
        {
            public string key;      // 对应 PortraitLayout 里的槽位 key
            public string label;    // 人类可读
            public bool overridden; // false = 沿用自动算法
            public Rect norm;       // 归一化 [0..1],左上为原点
        }

        public Region[] Regions => _regions;

        private void Awake()
        {
            // Awake always takes over the static slot, so the last instance to wake wins.
            // EnsureRegionsRuntime must run before LoadRuntime, or saved keys with no entry would
            // be dropped.
            _current = this;
            EnsureRegionsRuntime();
            LoadRuntime();
        }

        private void OnEnable()
        {
            // OnEnable only claims the slot when it is empty, so it never displaces another live
            // instance.
            if (_current == null) _current = this;
        }

        private void OnDestroy()
        {
            // The slot is cleared only if this instance holds it, so destroying a stale instance
            // leaves the active one in place.
            if (_current == this) _current = null;
        }

        /// <summary>把 PortraitLayout 计算出的像素 rect 解析成最终像素 rect</summary>
        public static Rect Resolve(string key, Rect defaultPixelRect)
        {
            var authoring = _current;
            if (authoring == null) return defaultPixelRect;
            if (!authoring.TryGetNormalized(key, out var n))
                return defaultPixelRect;

            // Scaling uses the live screen size, not the design constants. For example, norm (0.1,
            // 0.2, 0.5, 0.25) on a 720x1280 screen gives (72, 256, 360, 320).
            float w = Screen.width, h = Screen.height;
            var px = new Rect(n.x * w, n.y * h, n.width * w, n.height * h);
            return Sanitize(px, defaultPixelRect);
        }

        /// <summary>查到对应 key 的归一化外框。没录制/没覆盖过 -> false</summary>
        public bool TryGetNormalized(string key, out Rect norm)
        {
            if (_regions != null)
            {
                for (int i = 0; i < _regions.Length; i++)
                {
                    if (_regions[i].key != key) continue;
                    // Only the first entry with a matching key decides the result. If that entry
                    // is not overridden, the search stops and later duplicates are ignored.
                    if (!_regions[i].overridden) break;
                    norm = _regions[i].norm;
                    return true;
                }
            }
            norm = default;
            return false;
        }

        public void SetPixelRuntime(string key, Rect pixel)
        {
            // Clamping to 1 avoids dividing by zero when the screen reports a size of zero.
            float w = Mathf.Max(1f, Screen.width), h = Mathf.Max(1f, Screen.height);
            var n = new Rect(pixel.x / w, pixel.y / h, pixel.width / w, pixel.height / h);
            SetRegion(key, n, true);
        }

        /// <summary>
        /// A reset also zeroes the stored rect along with clearing the flag.
        /// </summary>
        public void ResetRuntime(string key) => SetRegion(key, default, false);

        private void SetRegion(string key, Rect norm, bool overridden)
        {
            if (_regions == null) return;
            for (int i = 0; i < _regions.Length; i++)
            {
                // Only the first matching entry is updated, and a key with no entry is silently
                // ignored.
                if (_regions[i].key != key) continue;
                _regions[i].overridden = overridden;
                _regions[i].norm = norm;
                return;
            }
        }

        [Serializable]
        private sealed class RuntimeSave
        {
            public Region[] regions;
        }

        private const string RuntimeKey = "deciphering_layout_runtime_v4";

        /// <summary>拖拽结束后由编辑器调用:写到 PlayerPrefs</summary>
        public void SaveRuntime()
        {
            try
            {
                // The whole array is saved, including non-overridden entries, but LoadRuntime
                // skips those entries.
                var save = new RuntimeSave { regions = _regions };
                PlayerPrefs.SetString(RuntimeKey, JsonUtility.ToJson(save));
                PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Deciphering] 布局运行时存档写入失败:" + e.Message);
            }
        }

        /// <summary>从 PlayerPrefs 读回 Region[];Awake 自动调用</summary>
        public void LoadRuntime()
        {
            // A missing pref returns an empty string, so nothing is applied.
            string json = PlayerPrefs.GetString(RuntimeKey, "");
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                var save = JsonUtility.FromJson<RuntimeSave>(json);
                if (save?.regions == null) return;
                foreach (var r in save.regions)
                {
                    // Loading only sets overrides and never clears them, so an override already in
                    // the serialized data survives a load.
                    if (!r.overridden) continue; // 沿用自动算法的项读回时忽略
                    if (string.IsNullOrEmpty(r.key)) continue;
                    SetRegion(r.key, r.norm, true);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Deciphering] 布局运行时存档解析失败,忽略:" + e.Message);
            }
        }

        // ---------- 私有内部 ----------

        private static Region[] CreateDefaultRegions()
        {
            var r = new Region[Keys.Length];
            for (int i = 0; i < Keys.Length; i++)
                r[i] = new Region { key = Keys[i], label = LabelOf(Keys[i]), overridden = false };
            return r;
        }

        /// <summary>运行期：确保 _regions 含所有当前定义的 key（新 key 自动追加）。
        /// 序列化数据里可能缺一项（字段改了/旧存档）。</summary>
        private void EnsureRegionsRuntime()
        {
            // Existing entries keep their order, including duplicates and unknown keys, and
            // missing keys are appended at the end.
            var list = new List<Region>(_regions ?? Array.Empty<Region>());
            foreach (var key in Keys)
            {
                bool found = false;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].key == key) { found = true; break; }
                }
                if (!found)
                    list.Add(new Region { key = key, label = LabelOf(key), overridden = false });
            }
            _regions = list.ToArray();
        }

        private static Rect Sanitize(Rect r, Rect def)
        {
            // A NaN from bad saved data would otherwise reach the layout, so any NaN component
            // falls back to the default rect.
            if (float.IsNaN(r.x) || float.IsNaN(r.y) || float.IsNaN(r.width) || float.IsNaN(r.height))
                return def;
            // 长宽小于 8 像素视为无效
            if (r.width < 8f || r.height < 8f)
                return def;
            return r;
        }
    }
}

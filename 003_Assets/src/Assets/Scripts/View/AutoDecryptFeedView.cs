/*
 * Shows a short-lived on-screen feed of auto-decryption results for one bound controller. Bind
 * subscribes to the controller's AutoDecryptionResolved event, and each event becomes a text entry
 * inserted at the top of a list capped at six. Update ages entries by frame time and drops those
 * older than 4.5 seconds. OnGUI draws the rows top-down inside the feed area and fades each one
 * over its final 1.2 seconds. It draws nothing while the controller reports picking.
 */
using System.Collections.Generic;
using DecipheringMaster.Game;
using DecipheringMaster.Messaging;
using UnityEngine;

namespace DecipheringMaster.View
{
    [DisallowMultipleComponent]
    public sealed class AutoDecryptFeedView : MonoBehaviour
    {
        /// <summary>
        /// One feed row: its formatted text, whether it reported a success (this selects the green
        /// colours), and the seconds since it was added.
        /// </summary>
        private sealed class Entry
        {
            public string Text;
            public bool Success;
            public float Age;
        }

        /// <summary>
        /// Total lifetime of a row in seconds; with FadeTail below, rows stay fully opaque for the
        /// first 3.3 seconds.
        /// </summary>
        private const float Life = 4.5f;
        private const float FadeTail = 1.2f;
        private const int MaxShown = 6;

        private DecryptionGameController _controller;
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Static, so every feed instance shares one 1x1 texture, which is tinted through GUI.color
        /// to draw solid row backgrounds.
        /// </summary>
        private static Texture2D _white;
        private GUIStyle _style;

        public void Bind(DecryptionGameController controller)
        {
            // Unbinding first keeps a re-bind from leaving a handler on the previous controller,
            // which would otherwise add every entry twice.
            Unbind();
            _controller = controller;
            if (_controller != null)
                _controller.AutoDecryptionResolved += OnResolved;
        }

        private void Unbind()
        {
            if (_controller != null)
                _controller.AutoDecryptionResolved -= OnResolved;
        }

        private void OnDestroy()
        {
            Unbind();
        }

        private void OnResolved(LiveMessage sender, IReadOnlyList<int> guesses, int successIndex)
        {
            int n = guesses != null ? guesses.Count : 0;
            // A hit needs an index inside the guess list. With 3 guesses and successIndex 1,
            // guesses[1] is shown; with -1 or an out-of-range index, the last guess is shown, or 0
            // when there are no guesses.
            bool hit = successIndex >= 0 && successIndex < n;
            int guess = hit ? guesses[successIndex] : (n > 0 ? guesses[n - 1] : 0);
            // An empty user name falls back to a fixed placeholder label. Gift events show the
            // gift name and anything else shows as likes; the count is floored at 1.
            string who = string.IsNullOrEmpty(sender.UserName) ? "观众" : sender.UserName;
            string src = sender.Kind == LiveEventKind.Gift
                ? $"{sender.GiftName}×{Mathf.Max(1, sender.GiftCount)}"
                : $"点赞×{Mathf.Max(1, sender.GiftCount)}";
            string line = hit
                ? $"✓ {who} · {src} 尝试 {guess:00} · 破译成功"
                : $"{who} · {src} 破译 {n} 次 · 最后尝试 {guess:00}";
            // The newest entry goes to index 0 so it draws at the top, and trimming the tail
            // discards the oldest beyond MaxShown.
            _entries.Insert(0, new Entry { Text = line, Success = hit, Age = 0f });
            if (_entries.Count > MaxShown)
                _entries.RemoveRange(MaxShown, _entries.Count - MaxShown);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Walking backwards keeps RemoveAt from skipping the entry that follows a removed one.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                _entries[i].Age += dt;
                if (_entries[i].Age >= Life)
                    _entries.RemoveAt(i);
            }
        }

        private void OnGUI()
        {
            GUI.depth = 0;
            if (_controller == null || _entries.Count == 0)
                return;
            // Entries keep ageing in Update while hidden here, so some may expire without ever
            // being drawn.
            if (_controller.IsPicking)
                return;

            EnsureResources();
            Rect area = PortraitLayout.DecryptionFeedArea();
            // Row height is 9% of the area clamped to 26–52 px. For example, a 400 px area gives
            // 36 px rows, a 7.2 px gap and a font of max(12, 15) = 15.
            float rowH = Mathf.Clamp(area.height * 0.09f, 26f, 52f);
            float gap = rowH * 0.2f;
            _style.fontSize = Mathf.Max(12, (int)(rowH * 0.42f));

            float y = area.y;
            foreach (Entry e in _entries)
            {
                // InverseLerp runs from Life down to Life − FadeTail, so Age 3.3 gives 1, Age 3.9
                // gives 0.5 and Age 4.5 gives 0.
                float a = e.Age > Life - FadeTail
                    ? Mathf.InverseLerp(Life, Life - FadeTail, e.Age)
                    : 1f;
                Rect row = new Rect(area.x, y, area.width, rowH);
                Color bg = e.Success ? new Color(0.16f, 0.45f, 0.24f, 0.9f) : new Color(0.1f, 0.12f, 0.18f, 0.82f);
                bg.a *= a;
                DrawRect(row, bg);
                Color fg = e.Success ? new Color(0.8f, 1f, 0.85f) : new Color(0.85f, 0.9f, 1f);
                fg.a *= a;
                Color prev = GUI.color;
                GUI.color = fg;
                GUI.Label(new Rect(row.x + 8f, row.y, row.width - 16f, row.height), e.Text, _style);
                GUI.color = prev;
                y += rowH + gap;
                // Stops once the next row would start below the area; the row just drawn may still
                // extend past yMax.
                if (y > area.yMax)
                    break;
            }
        }

        private void EnsureResources()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            if (_style == null)
            {
                // GUI.skin is only usable inside OnGUI, which is why the style is built lazily
                // from here rather than in Awake or Bind.
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false
                };
            }
        }

        /// <summary>
        /// Tints the shared white texture to fill a solid rectangle, then restores the caller's
        /// GUI.color.
        /// </summary>
        private static void DrawRect(Rect r, Color color)
        {
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, _white);
            GUI.color = prev;
        }
    }
}

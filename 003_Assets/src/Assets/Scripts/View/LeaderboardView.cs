/*
 * Draws two HUD panels on screen once Bind has supplied the game controller and leaderboard, and
 * only while a round, pick or unboxing is in progress. OnGUI draws with an identity matrix at
 * rectangles from PortraitLayout, and the try/finally restores the previous matrix even if drawing
 * throws. The guide panel shows one row per enabled gift rule: its icon, a bar spinning over the
 * icon, and green text with the attempt count. The leaderboard panel shows a title and always TopN
 * rows, with placeholders for empty slots. Styles and the white texture are created lazily inside
 * OnGUI, and icons are cached by resource path.
 */
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using DecipheringMaster.Leaderboards;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 排行榜 HUD：固定 9 行，每行 [名次数字框][昵称][分数]；
    /// 另在礼物说明区列出各档礼物对应的自动破译次数。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LeaderboardView : MonoBehaviour
    {
        /// <summary>
        /// A higher depth is drawn behind lower ones, so this HUD sits under GUI drawn at smaller
        /// depths, such as the layout editing overlay at -100.
        /// </summary>
        private const int GuiDepth = 120;
        /// <summary>
        /// Sets both how many entries are requested and how many rows are drawn; rows past the
        /// available entries show placeholders.
        /// </summary>
        private const int TopN = 9;
        /// <summary>礼物图标上条纹的旋转速度（度/秒）。</summary>
        private const float GiftStrikeRotateSpeed = 130f;

        private DecryptionGameController _controller;
        private Leaderboard _leaderboard;

        private static Texture2D _white;
        /// <summary>
        /// Missing icons are cached as null too, so a bad path is loaded and warned about only
        /// once.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _guideIconCache = new Dictionary<string, Texture2D>();
        private GUIStyle _titleStyle, _rankStyle, _nameStyle, _scoreStyle, _hudGiftStyle;

        private static readonly Color PanelBackground = new Color(0.03f, 0.05f, 0.04f, 0.88f);
        private static readonly Color PanelBorder     = new Color(0.93f, 0.78f, 0.34f, 0.55f);
        private static readonly Color TitleGold       = new Color(0.93f, 0.78f, 0.34f, 1f);
        private static readonly Color NameColor       = new Color(0.94f, 0.95f, 0.97f, 0.96f);
        private static readonly Color ScoreGold       = new Color(0.93f, 0.78f, 0.34f, 0.96f);
        private static readonly Color RankBoxBorder   = new Color(0.82f, 0.84f, 0.88f, 0.42f);
        private static readonly Color RankText        = new Color(0.88f, 0.9f, 0.93f, 0.95f);
        /// <summary>礼物说明 HUD 文字色 / 文字投影色</summary>
        private static readonly Color HudGreen        = new Color(0.22f, 1f, 0.42f, 1f);
        private static readonly Color HudGreenGlow    = new Color(0.22f, 1f, 0.42f, 0.35f);
        /// <summary>礼物图标上运动的条纹色</summary>
        private static readonly Color GiftStrikeColor = new Color(0.04f, 0.04f, 0.04f, 0.94f);

        /// <summary>
        /// Must be called with both references before anything is drawn; while either is null,
        /// OnGUI returns immediately.
        /// </summary>
        public void Bind(DecryptionGameController controller, Leaderboard leaderboard)
        {
            _controller = controller;
            _leaderboard = leaderboard;
        }

        private void OnGUI()
        {
            if (_controller == null || _leaderboard == null) return;
            if (!ShouldShow()) return;

            var prev = GUI.matrix;
            // With the identity matrix, the panel rectangles are taken as plain screen pixels,
            // whatever scaling other GUI code may have left in GUI.matrix.
            GUI.matrix = Matrix4x4.identity;
            GUI.depth = GuiDepth;
            try
            {
                EnsureResources();
                DrawDecryptionGuide(PortraitLayout.DecryptionGuidePanel());
                DrawLeaderboard(PortraitLayout.LeaderboardPanel());
            }
            finally
            {
                GUI.matrix = prev;
            }
        }

        /// <summary>破译中、挑选中、开箱中显示。</summary>
        private bool ShouldShow()
        {
            if (_controller.RoundActive) return true;                      // 破译中
            if (_controller.IsPicking || _controller.IsUnboxing) return true; // 挑选 / 开箱
            return false;
        }

        /// <summary>排行榜前 TopN 名。</summary>
        private IReadOnlyList<LeaderboardEntry> GetDisplayEntries()
        {
            return _leaderboard.Top(TopN);
        }

        // ----- 礼物说明 HUD -----

        private void DrawDecryptionGuide(Rect panel)
        {
            // Rules are fetched on every GUI event. With none enabled, nothing is drawn in the
            // guide area.
            IReadOnlyList<GameSettings.GiftRule> rules = GameSettings.CreateEnabledGiftRules();
            if (rules.Count == 0) return;

            // HUD：左对齐，字号随行高自适应，每档礼物一行
            float side = panel.width * 0.03f;
            float pad = panel.height * 0.02f;
            float x = panel.x + side;
            float y = panel.y + pad;
            float w = panel.width - side * 2f;
            // Row height is the usable height divided by the rule count, capped at 10.2% of the
            // panel. Example: height 500 (pad 10) with 4 rules gives min(120, 51) = 51, and the
            // font is round(20.4) = 20, clamped to 18.
            float rowH = Mathf.Min((panel.yMax - pad - y) / rules.Count, panel.height * 0.102f);
            _hudGiftStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(rowH * 0.40f), 8, 18);

            for (int i = 0; i < rules.Count; i++)
            {
                GameSettings.GiftRule rule = rules[i];
                DrawGiftHudRow(x, y + rowH * i, w, rowH, IconForGift(rule),
                    $"{rule.Name} 自动破译{rule.Attempts}次", i * 47f);
            }
        }

        /// <summary>一行礼物说明：图标（带运动条纹）+ 文字；strikePhase 让不同档位初相不同。</summary>
        private void DrawGiftHudRow(float x, float y, float width, float rowH, Texture2D icon,
            string text, float strikePhase)
        {
            // The icon is a square 88% of the row height, centred vertically. The text starts
            // after it with a gap of at least 4 px; without an icon, it starts at x.
            float itemH = rowH * 0.88f;
            float nameX = x;

            if (icon != null)
            {
                var iconRect = new Rect(x, y + (rowH - itemH) * 0.5f, itemH, itemH);
                GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
                DrawRotatingStrikeBar(iconRect, strikePhase);
                nameX = iconRect.xMax + Mathf.Max(4f, rowH * 0.12f);
            }

            DrawHudLabel(new Rect(nameX, y, width - (nameX - x), rowH), text, _hudGiftStyle);
        }

        /// <summary>条纹绕图标中心转动（整体 matrix 旋转）。</summary>
        private static void DrawRotatingStrikeBar(Rect iconRect, float phaseOffset)
        {
            // Uses unscaled time, so the bar keeps turning when Time.timeScale is 0. Example: at 2
            // s with phase 47, 260 + 47 = 307 degrees.
            float angle = (Time.unscaledTime * GiftStrikeRotateSpeed + phaseOffset) % 360f;
            float len = iconRect.width * 0.96f;
            float stroke = Mathf.Max(2f, iconRect.height * 0.10f);
            Vector2 center = iconRect.center;

            Matrix4x4 prev = GUI.matrix;
            // RotateAroundPivot changes GUI.matrix; restoring the saved matrix keeps later drawing
            // unrotated.
            GUIUtility.RotateAroundPivot(angle, center);
            DrawRect(new Rect(center.x - len * 0.5f, center.y - stroke * 0.5f, len, stroke),
                GiftStrikeColor);
            GUI.matrix = prev;
        }

        // ----- HUD 文字 / 图标 -----

        private static void DrawHudLabel(Rect rect, string text, GUIStyle style)
        {
            var prev = GUI.color;
            GUI.color = HudGreenGlow;
            // The glow-coloured copy is drawn 1 px down and right first, so the main text sits
            // over it as a shadow.
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.color = HudGreen;
            GUI.Label(rect, text, style);
            GUI.color = prev;
        }

        private Texture2D IconForGift(GameSettings.GiftRule rule)
        {
            // A null or empty path means no icon, and the row shows text only.
            if (string.IsNullOrEmpty(rule.IconResourcePath)) return null;
            if (_guideIconCache.TryGetValue(rule.IconResourcePath, out var c))
                return c;
            var loaded = LoadGuideIcon(rule.IconResourcePath);
            _guideIconCache[rule.IconResourcePath] = loaded;
            return loaded;
        }

        private static Texture2D LoadGuideIcon(string resourcePath)
        {
            // A Texture2D asset is tried first, then a Sprite, whose texture is returned. If both
            // fail, a warning is logged and null returned.
            var texture = Resources.Load<Texture2D>(resourcePath);
            if (texture != null) return texture;
            var sprite = Resources.Load<Sprite>(resourcePath);
            if (sprite != null) return sprite.texture;
            Debug.LogWarning($"[Deciphering] 未找到 HUD 图标: {resourcePath}");
            return null;
        }

        // ----- 排行榜 -----

        private void DrawLeaderboard(Rect panel)
        {
            DrawPanelBackground(panel);

            float sideMargin = panel.width * 0.05f;
            float innerPad = panel.height * 0.04f;
            float x = panel.x + sideMargin;
            float w = panel.width - sideMargin * 2f;

            // 标题-排行榜-
            float titleH = panel.height * 0.11f;
            _titleStyle.fontSize = Mathf.Clamp((int)(titleH * 0.58f), 13, 22);
            DrawLabel(new Rect(x, panel.y + innerPad, w, titleH), "-排行榜-", _titleStyle, TitleGold, TextAnchor.MiddleCenter);

            // Rows begin below the title, and the remaining height is always split into TopN equal
            // rows, however many entries exist.
            float top = panel.y + innerPad  + titleH + innerPad * 0.35f;
            float rowH = (panel.yMax - innerPad  - top) / TopN;

            var entries = GetDisplayEntries();

            // 名次框：需宽于 1–2 位白色数字，尽量紧凑以让出昵称
            float rankSize = Mathf.Min(rowH * 0.78f, w * 0.12f);
            float nameX = x + rankSize + sideMargin * 0.35f;
            // The score column is a fixed 34% of the inner width, right-aligned so it ends at x +
            // w. The name column gets what remains after the rank box and gap.
            float scoreW = w * 0.34f;
            float nameW = w - rankSize - sideMargin * 0.35f - scoreW;

            _rankStyle.fontSize = Mathf.Clamp((int)(rankSize * 0.46f), 9, 14);
            _nameStyle.fontSize = Mathf.Clamp((int)(rowH * 0.44f), 9, 15);
            _scoreStyle.fontSize = Mathf.Clamp((int)(rowH * 0.44f), 9, 15);

            for (int row = 0; row < TopN; row++)
            {
                float rowY = top + row * rowH;

                var rankRect = new Rect(x, rowY + (rowH - rankSize) * 0.5f, rankSize, rankSize);
                DrawRankBox(rankRect, (row + 1).ToString(CultureInfo.InvariantCulture));

                bool has = row < entries.Count;
                string name = has ? Truncate(entries[row].UserName, 8) : "—";
                // A filled slot with a score of zero or below shows "0". An empty slot shows a
                // dash as the name and no score.
                string score = has ? (entries[row].Score > 0 ? FormatScore(entries[row].Score) : "0") : "";
                DrawLabel(new Rect(nameX, rowY, nameW, rowH), name, _nameStyle, NameColor, TextAnchor.MiddleLeft);
                DrawLabel(new Rect(panel.xMax - sideMargin - scoreW, rowY, scoreW, rowH), score, _scoreStyle, ScoreGold, TextAnchor.MiddleRight);
            }

        }

        /// <summary>名次数字框：正方形描边。</summary>
        private void DrawRankBox(Rect rect, string rankText)
        {
            DrawRect(rect, new Color(0f, 0f, 0f, 0.18f));
            DrawRect(new Rect(rect.x, rect.y, rect.width, 1f), RankBoxBorder);
            DrawRect(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), RankBoxBorder);
            DrawRect(new Rect(rect.x, rect.y, 1f, rect.height), RankBoxBorder);
            DrawRect(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), RankBoxBorder);
            DrawLabel(rect, rankText, _rankStyle, RankText, TextAnchor.MiddleCenter);
        }

        private static void DrawPanelBackground(Rect panel)
        {
            DrawRect(panel, PanelBackground);
            DrawRect(new Rect(panel.x, panel.y, panel.width, 1f), PanelBorder);
            DrawRect(new Rect(panel.x, panel.yMax - 1f, panel.width, 1f), PanelBorder);
            DrawRect(new Rect(panel.x, panel.y, 1f, panel.height), PanelBorder);
            DrawRect(new Rect(panel.xMax - 1f, panel.y, 1f, panel.height), PanelBorder);
        }

        // ----- 排行榜：格式化与绘制工具 -----

        private static string FormatScore(int score)
        {
            // ≥1 万用「万」为单位
            if (score >= 10000)
                return (score / 10000f).ToString("0.#", CultureInfo.InvariantCulture) + "万";
            return score.ToString(CultureInfo.InvariantCulture);
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "—";
            // Names longer than max are cut to max characters plus an ellipsis; an empty or null
            // name shows a dash.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        private static void DrawLabel(Rect rect, string text, GUIStyle style, Color color, TextAnchor alignment)
        {
            // The shared style's alignment and text colour are overwritten on each call, so a
            // caller must always pass both and not rely on earlier settings.
            style.alignment = alignment;
            var prev = GUI.color;
            style.normal.textColor = color;
            GUI.color = color;
            GUI.Label(rect, text, style);
            GUI.color = prev;
        }

        /// <summary>
        /// GUI.skin is used here, so this must run inside OnGUI; each style is built once and then
        /// reused.
        /// </summary>
        private void EnsureResources()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    clipping = TextClipping.Overflow,
                };
                StripBackground(_titleStyle);
            }
            if (_rankStyle == null)
            {
                _rankStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    clipping = TextClipping.Overflow,
                };
                StripBackground(_rankStyle);
            }
            if (_nameStyle == null)
            {
                _nameStyle = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Overflow };
                StripBackground(_nameStyle);
            }
            if (_scoreStyle == null)
            {
                _scoreStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    clipping = TextClipping.Overflow,
                };
                StripBackground(_scoreStyle);
            }
            if (_hudGiftStyle == null)
            {
                _hudGiftStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false,
                };
                StripBackground(_hudGiftStyle);
            }
        }

        private static void StripBackground(GUIStyle style)
        {
            // With every state background cleared, labels draw text only over the panel fill.
            style.normal.background = null;
            style.hover.background = null;
            style.active.background = null;
            style.focused.background = null;
        }

        private static void DrawRect(Rect r, Color color)
        {
            // GUI.color tints the white texture to the given colour and is restored afterwards so
            // later labels are unaffected.
            var prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, _white);
            GUI.color = prev;
        }
    }
}

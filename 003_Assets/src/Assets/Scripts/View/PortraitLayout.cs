/*
 * Computes the screen rectangles of the portrait battle layout as fractions of Screen.width and
 * Screen.height, with pixel floors. The six named blocks pass their computed default through
 * LayoutAuthoring.Resolve; the other areas are returned as computed. The scale helpers measure
 * panels against the default design rectangle for a key, never a resolved one.
 */
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>竖屏战斗界面骨架坐标——所有条带横跨全宽（自适应竖屏）。</summary>
    public static class PortraitLayout
    {
        public static float Margin => MarginOf(Screen.width);
        /// <summary>
        /// The margin is 5% of the width with a 12 px floor: 1080 wide gives 54, and 200 wide gives
        /// 12.
        /// </summary>
        private static float MarginOf(float w) => Mathf.Max(12f, w * 0.05f);

        // ---------------- 设计块（设计坐标，可被 LayoutAuthoring 覆盖） ----------------
        public static Rect LeaderboardPanel()        => Resolve("leaderboard");
        public static Rect DecryptionGuidePanel()    => Resolve("guide");
        public static Rect BoardArea()               => Resolve("board");
        public static Rect DecryptionFeedArea()      => Resolve("feed");
        public static Rect PasswordArea()            => Resolve("password");
        public static Rect ChatResultArea()          => Resolve("chatResult");

        // ---------------- 不经 LayoutAuthoring 的固定矩形 ----------------
        public static Rect SettlementPreviewArea() => SettlementPreviewAreaDefault(Screen.width, Screen.height);
        public static Rect LootSearchArea() => LootSearchAreaDefault(Screen.width, Screen.height);
        public static float ChatResultPopBottomY()
        {
            // For a screen 1920 tall the row height clamps from 169 down to 108, the top is 34.56,
            // and the result is 1777.44.
            float h = Screen.height;
            float rowH = ChatResultRowHeight(h);
            float top = Mathf.Max(8f, h * 0.018f);
            return Mathf.Max(0f, h - rowH - top);
        }

        // ---------------- 内容比例辅助 ----------------

        /// <summary>
        /// 同一张设计图在面板中的适配比例(保持内容长宽比,不拉伸):取
        /// min(panel.width/design.width, panel.height/design.height)。
        /// </summary>
        public static float UniformScale(Rect panel, string layoutKey)
        {
            Rect d = DesignRect(layoutKey);
            // A design of 1 px or less returns 1 instead of dividing by a near-zero size.
            if (d.width <= 1f || d.height <= 1f) return 1f;
            // A 500×300 panel against a 1000×400 design gives min(0.5, 0.75) = 0.5; the cover
            // scale below gives 0.75.
            return Mathf.Min(panel.width / d.width, panel.height / d.height);
        }

        /// <summary>
        /// 统一缩放后的覆盖比:铺满面板(可能裁切)时使用。
        /// </summary>
        public static float UniformCoverScale(Rect panel, string layoutKey)
        {
            Rect d = DesignRect(layoutKey);
            if (d.width <= 1f || d.height <= 1f) return 1f;
            return Mathf.Max(panel.width / d.width, panel.height / d.height);
        }

        /// <summary>以统一缩放比在面板里居中的内容矩形。</summary>
        public static Rect FitUniformContentRect(Rect panel, string layoutKey)
        {
            Rect d = DesignRect(layoutKey);
            float s = UniformScale(panel, layoutKey);
            float w = d.width * s;
            float h = d.height * s;
            float x = panel.x + (panel.width - w) * 0.5f;
            float y = panel.y + (panel.height - h) * 0.5f;
            // In that example the content is 500×200, offset 50 px down to centre it.
            return new Rect(x, y, w, h);
        }

        /// <summary>当前屏幕尺寸下的默认设计矩形(不经 LayoutAuthoring 覆盖)。</summary>
        public static Rect DesignRect(string layoutKey)
        {
            return DefaultRect(layoutKey, Screen.width, Screen.height);
        }

        private static float ChatResultRowHeight(float h)
        {
            return Mathf.Clamp(h * 0.088f, 64f, 108f);
        }

        private static Rect Resolve(string key)
        {
            float w = Screen.width, h = Screen.height;
            return LayoutAuthoring.Resolve(key, DefaultRect(key, w, h));
        }

        public static Rect DefaultRect(string key, float w, float h)
        {
            switch (key)
            {
                case "leaderboard": return LeaderboardPanelDefault(w, h);
                case "guide":       return DecryptionGuidePanelDefault(w, h);
                case "board":       return BoardAreaDefault(w, h);
                case "feed":        return DecryptionFeedAreaDefault(w, h);
                case "password":    return PasswordAreaDefault(w, h);
                case "chatResult":  return ChatResultAreaDefault(w, h);
                // Unknown keys get the full screen.
                default:            return new Rect(0f, 0f, w, h);
            }
        }

        private static Rect LeaderboardPanelDefault(float w, float h)
        {
            float m = MarginOf(w);
            float top = h * 0.085f;
            float panelW = (w - 2f * m) * 0.495f;
            float panelH = h * 0.21f;
            // Right-aligned. For 1080×1920 this is x 544.86, y 163.2, and 481.14 × 403.2.
            return new Rect(w - m - panelW, top, panelW, panelH);
        }

        private static Rect DecryptionGuidePanelDefault(float w, float h)
        {
            Rect leaderboard = LeaderboardPanelDefault(w, h);
            float gap = Mathf.Max(8f, w * 0.02f);
            float m = MarginOf(w);
            // Fills from the left margin to a gap before the leaderboard, matching its top and
            // height; at 1080 wide the width is about 469.3.
            return new Rect(m, leaderboard.y, leaderboard.x - m - gap, leaderboard.height);
        }

        private static Rect PasswordBandDefault(float w, float h)
        {
            float m = MarginOf(w);
            float y  = LeaderboardPanelDefault(w, h).yMax + m;
            float bh = h * 0.20f;
            // Used only to place the feed area below it.
            return new Rect(m, y, w - 2f * m, bh);
        }

        private static Rect BoardAreaDefault(float w, float h)
        {
            float x = Mathf.Max(6f, w * 0.02f);
            float gap = Mathf.Max(8f, h * 0.015f);
            float y = LeaderboardPanelDefault(w, h).yMax + gap;
            float bw = w - 2f * x;
            // The bottom inset equals the side inset, and the height is clamped at 0 on very short
            // screens.
            float bh = Mathf.Max(0f, h - y - x);
            return new Rect(x, y, bw, bh);
        }

        private static Rect DecryptionFeedAreaDefault(float w, float h)
        {
            Rect pw = PasswordBandDefault(w, h);
            float m = MarginOf(w);
            float y = pw.yMax + m;
            return new Rect(m, y, w - 2f * m, Mathf.Max(0f, h - y - m));
        }

        private static Rect PasswordAreaDefault(float w, float h)
        {
            float pwW = w * 0.44f;
            float pwH = h * 0.058f;
            float cx = w * 0.5f, cy = h * 0.432f;
            // Centred at 43.2% of the screen height, independent of the password band.
            return new Rect(cx - pwW * 0.5f, cy - pwH * 0.5f, pwW, pwH);
        }

        private static Rect ChatResultAreaDefault(float w, float h)
        {
            float rowH = ChatResultRowHeight(h);
            float m = MarginOf(w);
            float areaH = rowH * 2f;
            // Two rows tall, centred vertically at 68% of the screen height, left-aligned and 40%
            // of the inner width.
            float y = h * 0.68f - areaH * 0.5f;
            float areaW = (w - 2f * m) * 0.40f;
            return new Rect(m, y, areaW, areaH);
        }

        private static Rect SettlementPreviewAreaDefault(float w, float h)
        {
            float m = MarginOf(w);
            float y = h * 0.26f;
            float panelH = h * 0.24f;
            return new Rect(m, y, w - m * 2f, panelH);
        }

        private static Rect LootSearchAreaDefault(float w, float h)
        {
            float m = MarginOf(w);
            float topY = h * 0.515f;
            // The bottom inset is the larger of the margin and 4.5% of the height; the area's
            // height is clamped at 0.
            float bottomMargin = Mathf.Max(m, h * 0.045f);
            float bottomY = h - bottomMargin;
            return new Rect(m, topY, w - m * 2f, Mathf.Max(0f, bottomY - topY));
        }
    }
}

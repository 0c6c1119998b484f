/*
 * Lets the user move, resize and reset three screen panels by mouse, drawing a highlight box and
 * hint over the panel under the cursor. OnGUI passes every event to HandleMouse and draws only on
 * Repaint. A left press records the start point and rectangle. A drag beyond the threshold moves
 * the panel, or scales it when that panel is in resize mode, and pushes each new rectangle to
 * LayoutAuthoring.Current. Release saves the layout, and a right press resets one panel. _active,
 * _dragging and _resizing carry this state between events.
 */
using System;
using UnityEngine;

namespace DecipheringMaster.View
{
    [DisallowMultipleComponent]
    public sealed class LayoutEditController : MonoBehaviour
    {
        // 给可编辑的面板画高亮框与提示;拖动/缩放的结果经
        // LayoutAuthoring.SetPixelRuntime 写入,松手后存到 PlayerPrefs。

        private struct PanelDef
        {
            public string Key;
            /// <summary>
            /// Evaluated on every hit test and draw, so the rectangle is read fresh from
            /// PortraitLayout each time rather than cached.
            /// </summary>
            public Func<Rect> Rect;
        }

        /// <summary>
        /// HitTest returns the first index whose rectangle contains the point, so where panels
        /// overlap the earlier entry wins: Guide, then Leaderboard, then Board.
        /// </summary>
        private PanelDef[] _panels;
        private const float MinSize = 60f;
        private const float DragThreshold = 3f;
        private const float HandleSize = 18f;

        /// <summary>
        /// Index of the panel in resize mode, or -1. It lasts across events until a double-click
        /// toggles it off, a right-click resets that panel, or one resize drag ends.
        /// </summary>
        private int _resizing = -1;
        /// <summary>
        /// Panel pressed with the left button, or -1. _dragging turns true only after the pointer
        /// moves past DragThreshold and stays true until release.
        /// </summary>
        private int _active = -1;
        private bool _dragging;
        private Vector2 _dragStartMouse;
        private Rect _dragStartRect;

        private static Texture2D _white;
        private GUIStyle _label;

        private void Awake()
        {
            _panels = new[]
            {
                new PanelDef { Key = LayoutAuthoring.Guide,       Rect = () => PortraitLayout.DecryptionGuidePanel() },
                new PanelDef { Key = LayoutAuthoring.Leaderboard, Rect = () => PortraitLayout.LeaderboardPanel() },
                new PanelDef { Key = LayoutAuthoring.Board,       Rect = () => PortraitLayout.BoardArea() },
            };
        }

        private void OnGUI()
        {
            // In IMGUI a lower depth is drawn on top, so -100 puts this overlay above GUI drawn at
            // higher depths.
            GUI.depth = -100;
            var e = Event.current;
            // Input is handled for every event type, so presses and drags are seen even though
            // drawing is limited to Repaint.
            HandleMouse(e);

            if (e.type != EventType.Repaint)
                return;

            EnsureResources();
            DrawOverlay(e.mousePosition);
        }

        private int HitTest(Vector2 m)
        {
            for (int i = 0; i < _panels.Length; i++)
                if (_panels[i].Rect().Contains(m))
                    return i;
            return -1;
        }

        // 左键按下命中面板只开始跟踪(不消耗事件,游戏不受影响)；
        // 拖动距离 > 阈值才算真拖;双击命中面板切换「缩放」;右键按下复位。
        private void HandleMouse(Event e)
        {
            switch (e.type)
            {
                case EventType.MouseDown:
                {
                    if (e.button == 1)
                    {
                        int resetHit = HitTest(e.mousePosition);
                        if (resetHit >= 0)
                        {
                            // If Current is null, reset and save are skipped, but resize mode is
                            // still cleared and the click is still consumed.
                            LayoutAuthoring.Current?.ResetRuntime(_panels[resetHit].Key);
                            LayoutAuthoring.Current?.SaveRuntime();
                            if (_resizing == resetHit) _resizing = -1;
                            e.Use();
                        }
                        break;
                    }
                    if (e.button != 0) break;
                    int hit = HitTest(e.mousePosition);
                    if (hit < 0) break;

                    if (e.clickCount == 2)
                    {
                        // 双击:切换缩放
                        _resizing = _resizing == hit ? -1 : hit;
                        // The first click of the pair already set _active. Clearing it here stops
                        // the mouse from dragging right after the toggle.
                        _active = -1;
                        _dragging = false;
                        e.Use();
                        break;
                    }

                    // A plain press is not consumed, so the game behind still gets the click. Only
                    // the starting pointer and rectangle are stored.
                    _active = hit;
                    _dragging = false;
                    _dragStartMouse = e.mousePosition;
                    _dragStartRect = _panels[hit].Rect();
                    break;
                }

                case EventType.MouseDrag:
                    if (e.button != 0 || _active < 0) break;
                    var delta = e.mousePosition - _dragStartMouse;

                    if (!_dragging)
                    {
                        // The threshold applies to the distance from the press point. A delta of
                        // (2,2) is about 2.83 and does not start a drag; (3,1) is about 3.16 and
                        // does.
                        if (delta.magnitude > DragThreshold)
                            _dragging = true;
                        else break;
                    }

                    // Delta is always measured from the press, not from the previous event, so
                    // results are computed from the stored start rectangle.
                    Rect r = _dragStartRect;
                    if (_resizing == _active)
                    {
                        // 等比缩放：取宽高变化中较大的比例
                        float sw = (_dragStartRect.width + delta.x) / Mathf.Max(1f, _dragStartRect.width);
                        float sh = (_dragStartRect.height + delta.y) / Mathf.Max(1f, _dragStartRect.height);
                        float s = Mathf.Max(sw, sh);
                        float nw = Mathf.Max(MinSize, _dragStartRect.width * s);
                        float nh = Mathf.Max(MinSize, _dragStartRect.height * s);
                        r = new Rect(_dragStartRect.x, _dragStartRect.y, nw, nh);
                    }
                    else
                        r = new Rect(r.x + delta.x, r.y + delta.y, r.width, r.height);

                    var panel = _panels[_active];
                    // Written on every drag event after clamping; nothing is saved until the
                    // button is released.
                    LayoutAuthoring.Current?.SetPixelRuntime(panel.Key, ClampToScreen(r));
                    e.Use();
                    break;

                case EventType.MouseUp:
                    if (e.button != 0) break;
                    bool wasDragging = _dragging;
                    int active = _active;
                    _active = -1;
                    _dragging = false;

                    // A click that never passed the threshold does not save and leaves the event
                    // unconsumed.
                    if (!wasDragging) break;

                    LayoutAuthoring.Current?.SaveRuntime();

                    // 缩放结束后解除
                    if (_resizing == active) _resizing = -1;
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// Size is clamped to between 60 and the screen size. Position is clamped so at least 24 px
        /// of the panel stays on screen: for a 300-wide panel on a 1080-wide screen, x stays within
        /// [-276, 1056].
        /// </summary>
        private static Rect ClampToScreen(Rect r)
        {
            float sw = Screen.width, sh = Screen.height;
            r.width = Mathf.Clamp(r.width, MinSize, sw);
            r.height = Mathf.Clamp(r.height, MinSize, sh);
            r.x = Mathf.Clamp(r.x, 24f - r.width, sw - 24f);
            r.y = Mathf.Clamp(r.y, 24f - r.height, sh - 24f);
            return r;
        }

        private void DrawOverlay(Vector2 mouse)
        {
            // While a panel is pressed, the overlay stays on it even if the cursor leaves its
            // rectangle.
            int hit = _active >= 0 ? _active : HitTest(mouse);
            if (hit < 0) return;

            var r = _panels[hit].Rect();
            bool resizing = _resizing == hit;
            var color = resizing ? new Color(1f, 0.62f, 0.16f, 1f) : new Color(0.30f, 0.78f, 1f, 0.95f);

            DrawRect(r, new Color(color.r, color.g, color.b, 0.08f));
            DrawBorder(r, color, resizing ? 3f : 2f);

            if (resizing)
            {
                // 右下角缩放把手
                var handle = new Rect(r.xMax - HandleSize, r.yMax - HandleSize, HandleSize, HandleSize);
                DrawRect(handle, color);
            }

            string hint = resizing ? "拖动等比缩放 · 双击完成"
                        : _panels[hit].Key == LayoutAuthoring.Guide ? "拖动移动礼物说明 · 双击改大小 · 右键复位"
                        : "拖动移动 · 双击改大小 · 右键复位";

            // Example: a panel 400 high gives 26 × 0.065 and then hintH = 26. The font is round(26
            // × 0.52) = 14, clamped to 13.
            float hintH = Mathf.Clamp(r.height * 0.065f, HandleSize, 26f);
            var labelRect = new Rect(r.x + 6f, r.yMax - hintH - 5f, Mathf.Max(150f, r.width - 12f), hintH);
            _label.fontSize = Mathf.Clamp(Mathf.RoundToInt(hintH * 0.52f), 10, 13);
            DrawRect(new Rect(labelRect.x - 3f, labelRect.y - 2f, labelRect.width + 6f, labelRect.height + 4f),
                new Color(0f, 0f, 0f, 0.55f));
            GUI.Label(labelRect, hint, _label);
        }

        private void EnsureResources()
        {
            // The static texture is shared by all instances and created on first Repaint; the
            // style depends on GUI.skin, which is available inside OnGUI.
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft,
                };
                _label.normal.textColor = Color.white;
            }
        }

        /// <summary>
        /// The four strips of thickness t lie inside r, so the border does not grow the highlighted
        /// area.
        /// </summary>
        private static void DrawBorder(Rect r, Color c, float t)
        {
            DrawRect(new Rect(r.x, r.y, r.width, t), c);
            DrawRect(new Rect(r.x, r.yMax - t, r.width, t), c);
            DrawRect(new Rect(r.x, r.y, t, r.height), c);
            DrawRect(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        private static void DrawRect(Rect r, Color color)
        {
            // GUI.color tints the white texture; it is restored so the tint does not leak into
            // later GUI calls.
            var prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, _white);
            GUI.color = prev;
        }
    }
}

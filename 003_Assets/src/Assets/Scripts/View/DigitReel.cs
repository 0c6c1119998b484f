/*
 * Animates one digit 0–9 as a vertical reel with three states. Settled shows a fixed digit.
 * Rolling advances one digit per step interval with a short eased slide. Stopping eases a
 * continuous position forward to a target digit plus one extra full turn. _position holds the
 * centre digit in its integer part and the slide-in progress in its fraction, and Draw uses it to
 * place up to three neighbouring digits. The owner calls Update with elapsed time each frame and
 * Draw inside OnGUI. Settling starts a scale pulse and a flash, each decaying on its own timer.
 */
using System;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 英雄联盟风格数字滚轴:整数步进(无插值模糊残影)、贝塞尔减速停止、锁定冲击抖动。
    /// </summary>
    public sealed class DigitReel
    {
        // ========== 状态机 ==========

        private enum State { Settled, Rolling, Stopping }

        /// <summary>
        /// Defaults to Settled at position 0 until a method changes it.
        /// </summary>
        private State _state;

        // ========== 调参 ==========

        private float _stepInterval = 0.15f;

        // ========== 滚动态 ==========

        private double _position;
        /// <summary>
        /// Carries leftover time between frames, so the step rate stays steady when frame times
        /// vary.
        /// </summary>
        private float _stepTimer;
        /// <summary>
        /// The integer base of _position while rolling. Each step increments it and resets _scrollT
        /// to 0, so _position restarts at the new index, which is where a completed slide left it,
        /// and eases one unit further.
        /// </summary>
        private int _digitIndex;
        /// <summary>当前格的滚入过渡进度 0..1(1=已完全对齐中心)。</summary>
        private float _scrollT = 1f;

        // ========== 停止态 ==========

        private float _stopElapsed;
        private float _stopDuration;
        private double _stopStart;
        private double _stopTarget;
        private int _settledDigit;

        // ========== 冲击 ==========

        private float _lockImpactAge = -1f;
        private float _flashAge = -1f;

        // ========== 属性 ==========

        public bool IsSettled => _state == State.Settled;

        /// <summary>设置滚动步进周期(秒)。</summary>
        public void SetStepInterval(float seconds)
        {
            // Values outside the range are pinned; for example, 0.5 becomes 0.3 and 0.01 becomes
            // 0.06.
            _stepInterval = Mathf.Clamp(seconds, 0.06f, 0.3f);
        }

        // ========== 公共方法 ==========

        /// <summary>直接设置数字(无动画)。</summary>
        public void SetDigit(int digit)
        {
            _settledDigit = Mathf.Clamp(digit, 0, 9);
            _digitIndex = _settledDigit;
            _position = _settledDigit;
            _scrollT = 1f;
            _stepTimer = 0f;
            _state = State.Settled;
            _lockImpactAge = -1f;
            _flashAge = -1f;
        }

        /// <summary>开始随机滚动(无目标)。</summary>
        public void StartRolling(float spinSpeed)
        {
            _state = State.Rolling;
            _scrollT = 1f;
            _stepTimer = 0f;
            _lockImpactAge = -1f;
            _flashAge = -1f;
            // Rolling continues from the digit currently at the base of the reel instead of
            // jumping to a fixed start.
            _digitIndex = PositiveMod((int)Math.Floor(_position), 10);
        }

        /// <summary>
        /// 向目标数字减速停止。从下一个跳变边界起向前步进到目标,
        /// 并额外加一整圈,用三次 ease-out 平滑衰减。
        /// </summary>
        public void StopAt(int targetDigit, float duration)
        {
            targetDigit = Mathf.Clamp(targetDigit, 0, 9);

            // 从下一个边界开始(向前一格,保证位置单调递增)
            double nextBoundary = Math.Ceiling(_position);
            // Ceiling returns the position itself when it is already a whole number. The modulo
            // maps a boundary of 10 to digit 0.
            int digitAtNext = PositiveMod((int)(nextBoundary % 10), 10);

            int steps = PositiveMod(targetDigit - digitAtNext, 10);

            _stopStart = _position;
            // Example: at _position 3.4 the next boundary is 4, so digitAtNext is 4; a target of 7
            // needs 3 steps, giving a stop target of 4 + 3 + 10 = 17. The reel travels 13.6 units,
            // and 17 shows as digit 7.
            _stopTarget = nextBoundary + steps + 10.0;
            _settledDigit = targetDigit;
            _stopElapsed = 0f;
            // The 0.05 floor keeps Update's division by _stopDuration away from zero.
            _stopDuration = Mathf.Max(0.05f, duration);

            _state = State.Stopping;
        }

        // ========== 更新 ==========

        public void Update(float dt)
        {
            if (_state == State.Rolling)
            {
                _stepTimer += dt;
                // A long frame can take several steps: with dt 0.4 and an interval of 0.15 the
                // loop steps twice and keeps 0.1.
                while (_stepTimer >= _stepInterval)
                {
                    _stepTimer -= _stepInterval;
                    _digitIndex = PositiveMod(_digitIndex + 1, 10);
                    _scrollT = 0f; // 每次跨格触发滚入过渡
                }

                // 过渡时间取单格时间的 42%,上限 0.07 秒
                float duration = Mathf.Min(_stepInterval * 0.42f, 0.07f);
                if (_scrollT < 1f)
                    _scrollT = Mathf.Min(1f, _scrollT + dt / Mathf.Max(0.01f, duration));

                _position = _digitIndex + EaseOut(_scrollT);
                // Wrapping keeps the rolling position in [0, 10), so a slide from 9 toward 10
                // continues as 0.
                if (_position >= 10.0)
                    _position -= 10.0;
            }
            else if (_state == State.Stopping)
            {
                _stopElapsed += dt;
                float t = Mathf.Clamp01(_stopElapsed / _stopDuration);

                // 三次 ease-out:快起慢停
                float eased = 1f - Mathf.Pow(1f - t, 3f);

                // The stopping position is not wrapped and may exceed 10; drawing reduces it with
                // PositiveMod, so the digits still read correctly.
                _position = _stopStart + (_stopTarget - _stopStart) * eased;

                if (t >= 1f)
                {
                    // Snaps to the exact digit, dropping the extra turn and any float drift, and
                    // starts both effect timers at 0.
                    _position = _settledDigit;
                    _digitIndex = _settledDigit;
                    _scrollT = 1f;
                    _state = State.Settled;
                    _lockImpactAge = 0f;
                    _flashAge = 0f;
                }
            }

            // Once started, the timers keep counting; LockScale and FlashIntensity clamp their own
            // ranges, so a large age simply reads as finished.
            if (_lockImpactAge >= 0f)
                _lockImpactAge += dt;

            if (_flashAge >= 0f)
                _flashAge += dt;
        }

        // ========== 冲击效果 ==========

        /// <summary>锁定冲击的缩放倍率(0.42s 衰减)。</summary>
        public float LockScale
        {
            get
            {
                if (_lockImpactAge < 0f)
                    return 1f;
                // Example: an age of 0.0735 s gives t 0.175 and a ratio of 0.5, so sin(π/2) = 1
                // yields the peak scale of 1.10.
                float t = Mathf.Clamp01(_lockImpactAge / 0.42f);

                // 前 35%:快速冲量膨胀;后 65%:回弹
                float impactEnd = 0.35f;
                if (t < impactEnd)
                {
                    // 上升段:正弦峰值放大 10%
                    float ratio = t / impactEnd;
                    return 1f + Mathf.Sin(ratio * Mathf.PI) * 0.10f;
                }

                // 回弹段:1.02 → 1
                float back = (t - impactEnd) / (1f - impactEnd);
                return 1f + (1f - back) * (1f - back) * 0.02f;
            }
        }

        /// <summary>锁定闪光 alpha 0..1。</summary>
        public float FlashIntensity
        {
            get
            {
                if (_flashAge < 0f)
                    return 0f;
                float t = Mathf.Clamp01(_flashAge / 0.28f);
                // Quadratic fade: an age of 0.14 s gives t 0.5 and an intensity of 0.25, reaching
                // 0 at 0.28 s.
                return (1f - t) * (1f - t);
            }
        }

        // ========== 绘制 ==========

        /// <summary>
        /// 绘制滚轴方格。ScanLineY 用于扫描线光强采样。
        /// 绘制坐标相对于 <paramref name="rect"/> 原点。
        /// </summary>
        public void Draw(Rect rect, GUIStyle digitStyle, float cellHeight,
            float scanLineY, Color baseColor, bool cellFrame)
        {
            // The group makes drawing coordinates relative to rect, which is why the inner rects
            // start at x 0 and are measured against rect.height.
            GUI.BeginGroup(rect);

            float scale = LockScale;
            switch (_state)
            {
                case State.Settled:
                    DrawCenteredDigit(rect, digitStyle, cellHeight, scanLineY, baseColor, _settledDigit, 1f, scale);
                    float flash = FlashIntensity;
                    // Skips the overlay once it would be nearly invisible.
                    if (flash > 0.05f)
                    {
                        Color flashColor = Color.Lerp(baseColor, Color.white, flash * 0.45f);
                        DrawCenteredDigit(rect, digitStyle, cellHeight, scanLineY, flashColor, _settledDigit, flash * 0.5f, scale);
                    }
                    break;

                default:
                    DrawRollingDigits(rect, digitStyle, cellHeight, scanLineY, baseColor, scale);
                    float rollingFlash = FlashIntensity;
                    if (rollingFlash > 0.05f)
                    {
                        // Rounds to the nearest digit so the flash overlays whichever digit is
                        // closest to the centre.
                        int display = PositiveMod((int)Math.Floor(_position + 0.5), 10);
                        Color flashColor = Color.Lerp(baseColor, Color.white, rollingFlash * 0.45f);
                        DrawCenteredDigit(rect, digitStyle, cellHeight, scanLineY, flashColor, display, rollingFlash * 0.4f, scale);
                    }
                    break;
            }

            GUI.EndGroup();
        }

        // ========== 内部 ==========

        private void DrawRollingDigits(Rect rect, GUIStyle style, float cellHeight,
            float scanLineY, Color baseColor, float scale)
        {
            int baseIdx = (int)Math.Floor(_position);
            float frac = (float)(_position - baseIdx);
            float centerY = rect.height * 0.5f;

            for (int i = -1; i <= 1; i++)
            {
                // Example: with _position 3.25, cellHeight 40 and a rect height of 40, digit 3 (i
                // = 0) sits at gridY −10, 10 px above centre. Digit 4 starts at gridY 30 and is
                // partly visible. Digit 2 ends at −10 and is skipped, so digits move upward as the
                // position grows.
                float gridY = centerY + (i - frac) * cellHeight - cellHeight * 0.5f;
                if (gridY + cellHeight < 0f || gridY > rect.height)
                    continue;

                int digit = PositiveMod(baseIdx + i, 10);
                float digitCenterY = gridY + cellHeight * 0.5f;

                float dist = Mathf.Abs(digitCenterY - centerY) / Mathf.Max(1f, cellHeight * 0.5f);
                // Distance is measured in half-cells: 0 gives 1 after clamping, 1 gives 0.2, and
                // anything beyond about 1.17 falls under the 0.04 cutoff.
                float alpha = Mathf.Clamp01(1.15f - dist * 0.95f);
                if (alpha <= 0.04f)
                    continue;

                float scanBoost = ComputeScanBoost(digitCenterY, scanLineY, cellHeight);

                Color drawn = Color.Lerp(baseColor * 0.55f, baseColor, alpha);
                drawn = Color.Lerp(drawn, Color.white, scanBoost * 0.18f);
                drawn.a *= alpha;

                DrawCrispDigit(ScaleRect(new Rect(0f, gridY, rect.width, cellHeight), scale), digit.ToString(), style, drawn);
            }
        }

        private void DrawCenteredDigit(Rect rect, GUIStyle style, float cellHeight,
            float scanLineY, Color baseColor, int digit, float alpha, float scale)
        {
            float centerY = rect.height * 0.5f;
            float gridY = centerY - cellHeight * 0.5f;
            float scanBoost = ComputeScanBoost(centerY, scanLineY, cellHeight);

            Color drawn = Color.Lerp(baseColor, Color.white, scanBoost * 0.12f);
            drawn.a *= alpha;

            DrawCrispDigit(ScaleRect(new Rect(0f, gridY, rect.width, cellHeight), scale), digit.ToString(), style, drawn);
        }

        private static Rect ScaleRect(Rect rect, float scale)
        {
            if (Mathf.Abs(scale - 1f) <= 0.001f)
                return rect;

            float width = rect.width * scale;
            float height = rect.height * scale;
            return new Rect(rect.center.x - width * 0.5f, rect.center.y - height * 0.5f, width, height);
        }

        private static void DrawCrispDigit(Rect rect, string text, GUIStyle style, Color color)
        {
            Color savedColor = GUI.color;
            // The outline offset is at least 1 px and grows with font size. Eight offset copies in
            // a dark colour are drawn before the main label, and GUI.color is restored afterwards.
            float outlineStep = Mathf.Max(1f, style.fontSize * 0.04f);
            GUI.color = new Color(0f, 0.08f, 0.03f, color.a * 0.9f);
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    if (x == 0 && y == 0)
                        continue;
                    GUI.Label(new Rect(rect.x + x * outlineStep, rect.y + y * outlineStep, rect.width, rect.height), text, style);
                }
            }

            GUI.color = color;
            GUI.Label(rect, text, style);
            GUI.color = savedColor;
        }

        private static float ComputeScanBoost(float digitCenterY, float scanLineY, float cellHeight)
        {
            float sigma = cellHeight * 0.28f;
            // A Gaussian with sigma equal to 0.28 of the cell height. It is 1 on the scan line;
            // half a cell away it is exp(−0.25 / 0.1568), about 0.20.
            return Mathf.Exp(-((digitCenterY - scanLineY) * (digitCenterY - scanLineY)) / (2f * sigma * sigma));
        }

        /// <summary>Quad ease-out:快起慢停。</summary>
        private static float EaseOut(float t) => 1f - (1f - t) * (1f - t);

        /// <summary>正取模,让负数也落在 0..divisor-1 内。</summary>
        private static int PositiveMod(int value, int divisor)
        {
            // C#'s % keeps the sign of the dividend, so −3 % 10 is −3, which this adjusts to 7.
            int result = value % divisor;
            return result < 0 ? result + divisor : result;
        }
    }
}

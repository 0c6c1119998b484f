/*
 * Draws a six-slot decryption terminal with Unity IMGUI and animates each guess that the bound
 * controller reports. Controller events drive a single-valued phase. A new password starts a
 * power-on scan. A started attempt flies its letter in from below the screen, then holds green or
 * flashes red on the target slot. Finishing all slots shows an overlay, and its completion
 * callback runs after a fixed delay. Update advances every timer on unscaled time and calls the
 * controller's CompleteActiveAttempt when a feedback hold ends. OnGUI redraws from the
 * controller's slot state plus these timers each frame, and draws nothing until Bind has supplied
 * a controller.
 */
using System;
using DecipheringMaster.Game;
using UnityEngine;
using DecipheringMaster.Messaging;
using DecipheringMaster.View.Decryption;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 展示当前密码长度 + 每次破译步骤的视觉反馈。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PasswordGuessView : MonoBehaviour
    {
        /// <summary>
        /// Raised once per attempt, at its start and before the flight animation plays; the char
        /// letter reaches handlers as its int character code.
        /// </summary>
        public event Action<LiveMessage, int, bool> AutoGuessStep;
        /// <summary>
        /// The three per-slot arrays, DrawSlots and GetSlotRect all cover indexes 0..5, so an
        /// attempt's TargetSlot must lie in that range.
        /// </summary>
        private const int SlotCount = 6;
        /// <summary>
        /// IMGUI draws lower depth values on top, so this terminal sits beneath any GUI that uses a
        /// smaller depth.
        /// </summary>
        private const int GuiDepth = 100;
        /// <summary>
        /// All durations are in seconds of unscaled time; the Compress variants apply when the
        /// attempt has CompressAnimation set.
        /// </summary>
        private const float NormalFlyDuration = 0.42f;
        private const float CompressFlyDuration = 0.08f;
        private const float WrongFlashDuration = 0.35f;
        private const float CompressWrongDuration = 0.06f;
        private const float CorrectHoldDuration = 0.85f;
        private const float AccessGrantedDuration = 2.2f;
        private const float PowerOnDuration = 1.4f;

        /// <summary>
        /// Zero means no flash is running on that slot; any positive age is advanced every frame by
        /// Update.
        /// </summary>
        private readonly float[] _slotFlashAge = new float[SlotCount];
        private readonly bool[] _slotWrongFlash = new bool[SlotCount];
        private readonly bool[] _slotCorrect = new bool[SlotCount];

        private DecryptionGameController _controller;
        private DecryptAttempt _currentAttempt;
        /// <summary>
        /// The view holds one phase at a time, so an attempt arriving during PowerOn replaces it.
        /// </summary>
        private AnimPhase _phase = AnimPhase.Idle;
        private float _phaseAge;
        private float _powerOnAge;
        private bool _roundPowered;
        private char _flyingLetter;
        private int _flyingTargetSlot;
        private Vector2 _flyStart;
        private Vector2 _flyEnd;
        private float _flyDuration;
        /// <summary>
        /// The overlay is timed by this flag rather than by _phase, because Update has no branch
        /// for AccessGranted.
        /// </summary>
        private bool _accessGrantedActive;
        private float _accessGrantedAge;
        private Action _accessGrantedComplete;
        /// <summary>
        /// This texture is static and shared by every instance; it is a 1x1 white pixel that
        /// GUI.color tints.
        /// </summary>
        private static Texture2D _white;
        private GUIStyle _slotLetterStyle;
        private GUIStyle _bannerStyle;
        private GUIStyle _accessStyle;

        public void Bind(DecryptionGameController controller)
        {
            // Unbinding first stops a rebind from subscribing twice; passing null only detaches
            // the view.
            Unbind();
            _controller = controller;
            if (_controller == null) return;
            _controller.PasswordGenerated += OnPasswordGenerated;
            _controller.AttemptStarted += OnAttemptStarted;
            _controller.AllSlotsDecrypted += OnAllSlotsDecrypted;
            _controller.RoundStarted += OnRoundStarted;
        }

        private void Unbind()
        {
            if (_controller == null) return;
            _controller.PasswordGenerated -= OnPasswordGenerated;
            _controller.AttemptStarted -= OnAttemptStarted;
            _controller.AllSlotsDecrypted -= OnAllSlotsDecrypted;
            _controller.RoundStarted -= OnRoundStarted;
            _controller = null;
            // Clears slot marks left by the old controller; OnGUI draws nothing while no
            // controller is bound.
            ResetVisuals();
        }

        private void OnDestroy()
        {
            Unbind();
        }

        private void OnRoundStarted(RoundInfo _)
        {
            // The scan line is drawn again only after PasswordGenerated moves the view into
            // PowerOn.
            _roundPowered = false;
        }

        private void OnPasswordGenerated(string _)
        {
            ResetVisuals();
            _powerOnAge = 0;
            _phase = AnimPhase.PowerOn;
            GameAudioPlayer.Instance?.StartDecryptLoop();
        }

        private void ResetVisuals()
        {
            _phase = AnimPhase.Idle;
            _phaseAge = 0;
            _currentAttempt = null;
            _accessGrantedActive = false;
            _accessGrantedAge = 0;
            _accessGrantedComplete = null;
            Array.Clear(_slotFlashAge, 0, _slotFlashAge.Length);
            Array.Clear(_slotWrongFlash, 0, _slotWrongFlash.Length);
            Array.Clear(_slotCorrect, 0, _slotCorrect.Length);
        }

        private void OnAttemptStarted(DecryptAttempt attempt)
        {
            _currentAttempt = attempt;
            _phase = AnimPhase.LetterFlying;
            _phaseAge = 0;
            _flyingLetter = attempt.Letter;
            _flyingTargetSlot = attempt.TargetSlot;
            // The flight starts centred on the terminal, 30% of its height below the bottom edge
            // of the screen, and ends at the target slot's centre.
            _flyDuration = attempt.CompressAnimation ? CompressFlyDuration : NormalFlyDuration;

            Rect machine = MachineArea();
            GetSlotRect(machine, attempt.TargetSlot, out Rect slotRect);
            _flyStart = new Vector2(machine.center.x, Screen.height + machine.height * 0.3f);
            _flyEnd = slotRect.center;
            AutoGuessStep?.Invoke(attempt.Sender, attempt.Letter, attempt.IsCorrect);
        }

        private void OnAllSlotsDecrypted(Action onComplete)
        {
            GameAudioPlayer.Instance?.StopDecryptLoop();
            _accessGrantedActive = true;
            _accessGrantedAge = 0;
            _accessGrantedComplete = onComplete;
            // Update does not advance the AccessGranted phase; _accessGrantedActive and its age
            // drive the delay of about 2.2 s.
            _phase = AnimPhase.AccessGranted;
            GameAudioPlayer.Instance?.PlayDecryptionSuccess();
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            if (_phase == AnimPhase.PowerOn)
            {
                _powerOnAge += dt;
                if (_powerOnAge >= PowerOnDuration)
                {
                    _roundPowered = true;
                    _phase = AnimPhase.Idle;
                }
            }

            for (int i = 0; i < SlotCount; i++)
            {
                if (_slotFlashAge[i] > 0f) _slotFlashAge[i] += dt;
            }

            if (_phase == AnimPhase.LetterFlying && _currentAttempt != null)
            {
                _phaseAge += dt;
                if (_phaseAge >= _flyDuration)
                {
                    _phase = AnimPhase.SlotFeedback;
                    _phaseAge = 0;
                    int idx = _currentAttempt.TargetSlot;
                    // The tiny non-zero seed lets the ageing loop pick the slot up next frame, and
                    // DrawSlot's flash test requires an age above 0.
                    _slotFlashAge[idx] = 0.001f;
                    if (_currentAttempt.IsCorrect)
                    {
                        _slotCorrect[idx] = true;
                        _slotWrongFlash[idx] = false;
                        GameAudioPlayer.Instance?.TryPlayUnlockResult(true);
                    }
                    else
                    {
                        _slotWrongFlash[idx] = true;
                        GameAudioPlayer.Instance?.TryPlayUnlockResult(false);
                    }
                }
            }
            else if (_phase == AnimPhase.SlotFeedback && _currentAttempt != null)
            {
                _phaseAge += dt;
                // A correct slot holds for 0.85 s and a wrong one for 0.35 s, or 0.06 s when
                // compressed. DrawSlot keeps the red flash until age 0.35, so it can outlast a
                // compressed hold.
                float hold = _currentAttempt.IsCorrect
                    ? CorrectHoldDuration
                    : (_currentAttempt.CompressAnimation ? CompressWrongDuration : WrongFlashDuration);
                if (_phaseAge >= hold)
                {
                    if (_currentAttempt.IsCorrect)
                    {
                        int idx = _currentAttempt.TargetSlot;
                        _slotWrongFlash[idx] = false;
                    }
                    // The controller hears that the attempt is finished only after both the flight
                    // and the hold have played.
                    _controller?.CompleteActiveAttempt();
                    _currentAttempt = null;
                    _phase = AnimPhase.Idle;
                    _phaseAge = 0;
                }
            }

            if (_accessGrantedActive)
            {
                _accessGrantedAge += dt;
                if (_accessGrantedAge >= AccessGrantedDuration)
                {
                    _accessGrantedActive = false;
                    // Copying and clearing before the invoke means a callback that raises
                    // AllSlotsDecrypted again keeps its new callback instead of having it wiped.
                    Action callback = _accessGrantedComplete;
                    _accessGrantedComplete = null;
                    callback?.Invoke();
                }
            }
        }

        private enum AnimPhase { Idle, PowerOn, LetterFlying, SlotFeedback, AccessGranted }

        private void OnGUI()
        {
            // Draws nothing when the dynamic decryption view exists, or while unboxing unless the
            // success overlay is showing.
            if (DecryptionDynamicUIView.Instance != null) return;
            GUI.depth = GuiDepth;
            if (_controller == null) return;
            if (_controller.IsUnboxing && !_accessGrantedActive) return;

            // Styles are built here because GUI.skin is read inside OnGUI.
            EnsureResources();
            DrawTopTitle();
            Rect machine = MachineArea();
            DrawMachineFrame(machine);
            DrawSlots(machine);

            if (!_roundPowered && _phase == AnimPhase.PowerOn)
                DrawPowerOnScan(machine, _powerOnAge / PowerOnDuration);

            if (_phase == AnimPhase.LetterFlying)
                DrawFlyingLetter();

            if (_accessGrantedActive)
                DrawAccessGranted(machine);
        }

        private void DrawTopTitle()
        {
            float barH = Screen.height * 0.055f;
            Rect main = new Rect(0, Screen.height * 0.015f, Screen.width, barH);
            // On a screen 1920 tall the bar is 105.6 px high, giving a title font of 58 and a
            // subtitle font of 33.
            _bannerStyle.fontSize = Mathf.Max(16, (int)(barH * 0.55f));
            DrawGlowLabel(main, "三角洲破译专家", _bannerStyle);

            _bannerStyle.fontSize = Mathf.Max(11, (int)(barH * 0.32f));
            DrawGlowLabel(new Rect(0, main.yMax, Screen.width, barH * 0.65f),
                "发字母破译信号，点赞随机破译", _bannerStyle, MachineGreen * 0.75f);
        }

        private void DrawMachineFrame(Rect machine)
        {
            DrawColorRect(machine, MetalDark);
            DrawColorRect(new Rect(machine.x, machine.y, machine.width, 3f), MachineGreen * 0.7f);
            DrawColorRect(new Rect(machine.x, machine.yMax - 3f, machine.width, 3f), MachineGreen * 0.7f);
            DrawColorRect(new Rect(machine.x, machine.y, 3f, machine.height), MachineGreen * 0.7f);
            DrawColorRect(new Rect(machine.xMax - 3f, machine.y, 3f, machine.height), MachineGreen * 0.7f);

            float labelH = machine.height * 0.22f;
            // The label sits above the frame, 22% of the machine's height tall, with a 4 px gap.
            Rect label = new Rect(machine.x, machine.y - labelH - 4f, machine.width, labelH);
            _bannerStyle.fontSize = Mathf.Max(12, (int)(labelH * 0.55f));
            DrawGlowLabel(label, "DELTA DECRYPT TERMINAL", _bannerStyle);
        }

        private void DrawSlots(Rect machine)
        {
            float gap = machine.width * 0.012f;
            // Seven gaps of 1.2% of the width surround six slots. With a 928.8 px machine, each
            // gap is about 11.1 and each slot about 141.8 wide. GetSlotRect repeats this formula,
            // so the two must change together.
            float slotW = (machine.width - gap * (SlotCount + 1)) / SlotCount;
            float slotH = machine.height * 0.72f;
            float slotTop = machine.y + machine.height * 0.14f;
            for (int i = 0; i < SlotCount; i++)
            {
                float x = machine.x + gap + i * (slotW + gap);
                Rect slot = new Rect(x, slotTop, slotW, slotH);
                DrawSlot(slot, i);
            }
        }

        private void DrawSlot(Rect rect, int index)
        {
            bool filled = _controller.IsSlotFilled(index);
            // Background precedence is red flash, then correct, then targeting. Filled comes from
            // the controller, while correct also includes the local mark set at feedback.
            bool targeting = !_controller.IsUnboxing && index == _controller.CurrentSlot && !filled;
            bool wrongFlash = _slotWrongFlash[index] && _slotFlashAge[index] > 0f &&
                              _slotFlashAge[index] < WrongFlashDuration;
            bool correct = _slotCorrect[index] || filled;

            Color bg = SlotDark;
            if (wrongFlash)
            {
                // PingPong(age × 12) is a triangle wave with a period of 1/6 s, giving about two
                // blinks toward 60% red within 0.35 s.
                float k = Mathf.PingPong(_slotFlashAge[index] * 12f, 1f);
                bg = Color.Lerp(SlotDark, MachineRed * 0.6f, k);
            }
            else if (correct)
            {
                bg = new Color(0.05f, 0.35f, 0.12f, 0.95f);
            }
            else if (targeting)
            {
                // A sine at 3.5 rad/s pulses about every 1.8 s, in step with the border pulse
                // below.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.5f);
                bg = Color.Lerp(SlotDark, new Color(0.08f, 0.28f, 0.12f, 0.95f), pulse);
            }
            DrawColorRect(rect, bg);

            float border = targeting ? 2.5f : 1.5f;
            Color bc = wrongFlash ? MachineRed : (correct ? MachineGreen : MachineGreen * 0.35f);
            if (targeting)
                bc = Color.Lerp(MachineGreen * 0.5f, MachineGreen, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.5f));
            DrawColorRect(new Rect(rect.x, rect.y, rect.width, border), bc);
            DrawColorRect(new Rect(rect.x, rect.yMax - border, rect.width, border), bc);
            DrawColorRect(new Rect(rect.x, rect.y, border, rect.height), bc);
            DrawColorRect(new Rect(rect.xMax - border, rect.y, border, rect.height), bc);

            if (correct || filled)
            {
                char ch = _controller.GetSlotLetter(index);
                if (!filled && !correct) ch = '?';
                _slotLetterStyle.fontSize = Mathf.Max(16, (int)(rect.height * 0.62f));
                Color txtColor = correct ? MachineGreenGlow : MachineGreen * 0.4f;
                if (correct && _phase == AnimPhase.SlotFeedback && _currentAttempt != null &&
                    _currentAttempt.IsCorrect && _currentAttempt.TargetSlot == index)
                {
                    // The letter scale drops linearly from 1.25 to 1 over 0.3 s. At 0.15 s a 94 px
                    // font becomes 106.
                    float pop = 1f + 0.25f * (1f - Mathf.Clamp01(_phaseAge / 0.3f));
                    _slotLetterStyle.fontSize = Mathf.RoundToInt(_slotLetterStyle.fontSize * pop);
                    txtColor = MachineGreen;
                }
                DrawGlowLabel(rect, ch.ToString(), _slotLetterStyle, txtColor);
            }
        }

        private void DrawFlyingLetter()
        {
            float t = Mathf.Clamp01(_phaseAge / Mathf.Max(0.01f, _flyDuration));
            // Quadratic ease-out: at half the duration the letter has covered 0.75 of the path.
            // The 0.01 floor keeps the division away from zero.
            t = 1f - (1f - t) * (1f - t);
            Vector2 pos = Vector2.Lerp(_flyStart, _flyEnd, t);
            float sz = Screen.height * 0.06f;
            Rect r = new Rect(pos.x - sz * 0.5f, pos.y - sz * 0.5f, sz, sz);
            _slotLetterStyle.fontSize = Mathf.Max(20, (int)(sz * 0.7f));
            DrawGlowLabel(r, _flyingLetter.ToString(), _slotLetterStyle, MachineGreen);
        }

        private void DrawPowerOnScan(Rect machine, float progress)
        {
            float sy = Mathf.Lerp(machine.y, machine.yMax, progress);
            DrawColorRect(
                new Rect(machine.x, sy - 2f, machine.width, 4f),
                new Color(0.3f, 1f, 0.5f, 0.45f * (1f - progress * 0.5f)));
        }

        private void DrawAccessGranted(Rect machine)
        {
            // Fades in over 0.5 s across a dark band twice the machine's height, starting half a
            // height above it; the text shares the same alpha.
            float a = Mathf.Clamp01(_accessGrantedAge / 0.5f);
            Rect bar = new Rect(machine.x, machine.y - machine.height * 0.5f,
                                machine.width, machine.height * 2f);
            DrawColorRect(bar, new Color(0, 0, 0, 0.55f * a));

            int fontSize = Mathf.Max(18, (int)(machine.height * 0.35f));
            _accessStyle.fontSize = fontSize;
            Rect line1 = new Rect(bar.x, bar.y + bar.height * 0.25f, bar.width, fontSize * 1.4f);
            Rect line2 = new Rect(bar.x, line1.yMax + 8f, bar.width, fontSize * 0.9f);
            Color glow = new Color(MachineGreen.r, MachineGreen.g, MachineGreen.b, a);
            DrawGlowLabel(line1, "破译成功", _accessStyle, glow);
            _accessStyle.fontSize = Mathf.Max(14, (int)(fontSize * 0.55f));
            DrawGlowLabel(line2, "ACCESS GRANTED", _accessStyle, glow);
        }

        private void GetSlotRect(Rect machine, int index, out Rect slotRect)
        {
            float gap = machine.width * 0.012f;
            float slotW = (machine.width - gap * (SlotCount + 1)) / SlotCount;
            float slotH = machine.height * 0.72f;
            float slotTop = machine.y + machine.height * 0.14f;
            float x = machine.x + gap + index * (slotW + gap);
            slotRect = new Rect(x, slotTop, slotW, slotH);
        }

        public static Rect MachineArea()
        {
            // For 1080×1920 the result is (75.6, 739.2, 928.8, 211.2): centred, 86% wide and 11%
            // tall, at 44% of the screen height.
            float sw = Screen.width;
            float sh = Screen.height;
            float boardW = sw * 0.86f;
            float boardH = sh * 0.11f;
            float cx = sw * 0.5f;
            float cy = sh * 0.44f;
            return new Rect(cx - boardW * 0.5f, cy - boardH * 0.5f, boardW, boardH);
        }

        private static readonly Color MachineGreen = new Color(0.24f, 0.98f, 0.38f, 1f);
        private static readonly Color MachineGreenGlow = new Color(0.35f, 1f, 0.52f, 0.55f);
        private static readonly Color MachineRed = new Color(1f, 0.18f, 0.18f, 1f);
        private static readonly Color SlotDark = new Color(0.04f, 0.1f, 0.06f, 0.92f);
        private static readonly Color MetalDark = new Color(0.08f, 0.12f, 0.1f, 0.95f);

        private static void DrawGlowLabel(
            Rect rect, string text, GUIStyle style, Color? color = null)
        {
            // A 35%-alpha copy offset by 1 px gives the glow before the full-colour text;
            // GUI.color is restored afterwards.
            Color c = color ?? MachineGreen;
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * 0.35f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.color = c;
            GUI.Label(rect, text, style);
            GUI.color = old;
        }

        private static void DrawColorRect(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            // Relies on _white, so it must run only after EnsureResources within OnGUI.
            GUI.DrawTexture(rect, _white);
            GUI.color = old;
        }

        /// <summary>
        /// Each style is created once and its fontSize is overwritten on every draw, so callers set
        /// the size before each label.
        /// </summary>
        private void EnsureResources()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            if (_slotLetterStyle == null)
            {
                _slotLetterStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            }
            if (_bannerStyle == null)
            {
                _bannerStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            }
            if (_accessStyle == null)
            {
                _accessStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            }
        }
    }
}

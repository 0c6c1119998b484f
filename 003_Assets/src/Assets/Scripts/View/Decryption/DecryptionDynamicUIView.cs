/*
 * Builds a portrait screen-space overlay canvas at runtime with six letter slots, and plays the
 * reel preview and guess animations that a bound game controller drives. After Bind, the
 * controller's password event unlocks the slots and restarts the rolling preview. Each attempt
 * event starts a coroutine that flies the sender's avatar and letter into the target slot, plays
 * impact and then lock or wrong feedback, and calls CompleteActiveAttempt. Update shows the slots
 * only while the controller reports an active round, and a watchdog force-releases any attempt
 * animation that runs for fifteen seconds. Per-attempt timings shrink as the pending queue grows,
 * and the lock flags and animating-slot index are shared by the preview loop and the attempt
 * coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DecipheringMaster.Game;
using DecipheringMaster.Messaging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace DecipheringMaster.View.Decryption
{
    /// <summary>
    /// 破译核心视图：竖版 1080×1920 单层布局。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DecryptionDynamicUIView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; a second instance destroys its own GameObject, and OnDestroy clears the
        /// reference only if it still points to this instance.
        /// </summary>
        public static DecryptionDynamicUIView Instance { get; private set; }

        /// <summary>
        /// Sizes the slot, rect, preview-letter and lock arrays, so an attempt's TargetSlot must be
        /// below this or the array accesses throw.
        /// </summary>
        private const int SlotCount = 6;
        /// <summary>
        /// Letters are drawn as 'A' plus a value from 0 to 25, so previews only show uppercase A to
        /// Z.
        /// </summary>
        private const int LetterCount = 26;

        [Header("槽位布局(1080×1920)")]
        [SerializeField] private float _slotFontSize = 90f;
        /// <summary>
        /// Used as each slot RectTransform's size; its height is also passed to each slot's Build
        /// together with the font size.
        /// </summary>
        [SerializeField] private Vector2 _slotTextSize = new Vector2(100f, 180f);

        /// <summary>
        /// Offsets from the canvas center in the 1080×1920 reference space, one per slot; a slot
        /// with no entry is placed at the center. They are applied at build time, again in Start,
        /// and by OnValidate during play, so inspector edits move the slots live.
        /// </summary>
        [SerializeField] private Vector2[] _slotAnchoredPositions =
        {
            new Vector2(-308f, 72f),
            new Vector2(-186f, 72f),
            new Vector2(-72f, 72f),
            new Vector2(57f, 72f),
            new Vector2(171f, 72f),
            new Vector2(293f, 72f)
        };

        [Header("机器槽位字母滚动预览")]
        [SerializeField] private bool slotRollingPreview = true;
        /// <summary>
        /// Real-time seconds between preview steps; each reel roll is given 92% of this so it ends
        /// before the next step starts.
        /// </summary>
        [SerializeField] private float _rollStepInterval = 0.14f;

        [Header("弹幕猜测动画")]
        [SerializeField] private float _flyDuration = 0.42f;
        [SerializeField] private float _impactDuration = 0.16f;
        [SerializeField] private float _wrongFlashDuration = 0.35f;
        [SerializeField] private float _correctHoldDuration = 0.55f;
        [SerializeField] private float _minFlyDuration = 0.04f;
        [SerializeField] private float _minPhaseDuration = 0.025f;

        [Tooltip("随机起点距屏幕边缘的最小留白(占屏宽/高比例)")]
        [SerializeField] private float _flyScreenMargin = 0.06f;
        [Tooltip("随机起点与目标槽的最小距离(占屏宽比例)")]
        [SerializeField] private float _flyMinStartDistance = 0.22f;

        private DecryptionGameController _controller;
        private Canvas _canvas;
        private RectTransform _dynamicLayer;
        private RectTransform _slotsRoot;

        private readonly DecryptionSlotUI[] _slots = new DecryptionSlotUI[SlotCount];
        private readonly RectTransform[] _slotRects = new RectTransform[SlotCount];
        private RawImage _backgroundImage;
        private Texture _backgroundTexture;
        /// <summary>
        /// Last letter the preview put on each slot, so the next pick can avoid repeating it; it
        /// starts as '\0', which no pick can match.
        /// </summary>
        private readonly char[] _previewSlotLetters = new char[SlotCount];
        /// <summary>
        /// Set when a correct guess locks a slot; the preview and the guess reel skip locked slots,
        /// and a new password clears every flag.
        /// </summary>
        private readonly bool[] _lockedSlots = new bool[SlotCount];
        /// <summary>
        /// Slot the running attempt animation targets, or -1 for none; the preview leaves this slot
        /// alone so the guessed letter stays visible.
        /// </summary>
        private int _guessAnimSlot = -1;
        private Coroutine _previewCoroutine;
        private Coroutine _attemptCoroutine;
        /// <summary>
        /// False makes the next preview pass snap letters in with ShowReelLetter instead of rolling
        /// to them.
        /// </summary>
        private bool _previewInitialized;

        /// <summary>
        /// Largest pending-attempt count seen during the current burst. Holding the peak keeps
        /// later attempts on the short timing even as the controller's count drops. It is reset
        /// when an animation finishes with at most one attempt pending, or on a new password.
        /// </summary>
        private int _timingBacklog;
        /// <summary>
        /// Unscaled seconds the current attempt coroutine has run during an active round; reset
        /// whenever an attempt starts or is cancelled.
        /// </summary>
        private float _animWatchdogSeconds;
        private const float AnimWatchdogTimeoutSeconds = 15f;

        private RectTransform _flyingRoot;
        private RawImage _flyingAvatarBorder;
        private RawImage _flyingAvatar;
        private Image _flyingTrail;
        private TextMeshProUGUI _flyingLetter;
        /// <summary>
        /// Static, so one border texture is built lazily and shared by every instance.
        /// </summary>
        private static Texture2D _flyingAvatarBorderTex;

        /// <summary>
        /// Distance of the letter ahead of the flying root's pivot along its local x axis;
        /// GetFlyingRootPosForLetter subtracts it so the letter, not the root, follows the flight
        /// path.
        /// </summary>
        private const float FlyingLetterLead = 72f;
        private const float FlyingAvatarX = 6f;
        private const float FlyingTrailX = -44f;

        /// <summary>
        /// Floored at 0.5. ResolveAttemptTiming divides only the fly and impact phases by this, so
        /// a value of 2 halves those two phases while burst and feedback keep their scaled length.
        /// </summary>
        private float AvatarFlySpeed =>
            Mathf.Max(0.5f, GameSettings.DecryptAnimationSpeedMultiplier);

        /// <summary>
        /// Raised at the start of every attempt animation, before any visuals, with the sender, the
        /// letter and whether the guess was correct.
        /// </summary>
        public event Action<LiveMessage, int, bool> AutoGuessStep;

        /// <summary>
        /// Stores the texture and, once the image exists, assigns it with a cover crop; the image
        /// object is left inactive here, as it is in BuildHierarchy.
        /// </summary>
        public void SetBackgroundTexture(Texture texture)
        {
            _backgroundTexture = texture;
            if (_backgroundImage == null) return;
            _backgroundImage.texture = texture;
            ApplyCoverCrop(_backgroundImage, texture);
            _backgroundImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Detaches from any previous controller first, so handlers are never subscribed twice;
        /// passing null leaves the view unbound.
        /// </summary>
        public void Bind(DecryptionGameController controller)
        {
            Unbind();
            _controller = controller;
            if (_controller == null) return;
            _controller.PasswordGenerated += OnPasswordGenerated;
            _controller.AttemptStarted += OnAttemptStarted;
        }

        private void Awake()
        {
            // Keeps a single live instance per scene.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Guarantees UI input in scenes without an EventSystem, then builds the canvas at once
            // so the slot objects exist before Start or any controller event arrives.
            EnsureEventSystem();
            BuildHierarchy();
        }

        private void OnDestroy()
        {
            Unbind();
            if (Instance == this) Instance = null;
        }

        private void Unbind()
        {
            if (_controller == null) return;
            _controller.PasswordGenerated -= OnPasswordGenerated;
            _controller.AttemptStarted -= OnAttemptStarted;
            _controller = null;
        }

        private void EnsureEventSystem()
        {
            // Creates one only when none is found, using the Input System UI module for input.
            if (FindFirstObjectByType<EventSystem>() != null) return;
            var es = new GameObject("EventSystem");
            es.AddComponent<EventSystem>();
            es.AddComponent<InputSystemUIInputModule>();
        }

        private void BuildHierarchy()
        {
            var canvasGo = new GameObject("DecryptionCanvas", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);

            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases with lower
            // orders.
            _canvas.sortingOrder = 32760;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080f, 1920f);
            // A match of 1 scales by height alone, so the 1920-unit height always fills the screen
            // and the visible width varies with the aspect ratio.
            scaler.matchWidthOrHeight = 1f;

            canvasGo.AddComponent<GraphicRaycaster>();

            // Built before the dynamic layer; SetAsFirstSibling keeps it drawn behind everything
            // else on the canvas.
            BuildBackgroundImage(canvasGo.transform);

            var layerGo = new GameObject("DecryptionDynamicLayer", typeof(RectTransform));
            layerGo.transform.SetParent(canvasGo.transform, false);
            _dynamicLayer = layerGo.GetComponent<RectTransform>();
            DecryptionUIHelpers.Stretch(_dynamicLayer);

            // A separate root lets RefreshMachineVisibility show or hide all slots with a single
            // SetActive call.
            _slotsRoot = CreateChild(_dynamicLayer, "SlotsRoot");

            BuildSlots();

            if (_backgroundImage != null)
                _backgroundImage.gameObject.SetActive(false);
        }

        private void BuildBackgroundImage(Transform canvasTransform)
        {
            var go = new GameObject("BackgroundImage", typeof(RectTransform));
            go.transform.SetParent(canvasTransform, false);
            go.transform.SetAsFirstSibling();

            _backgroundImage = go.AddComponent<RawImage>();
            _backgroundImage.raycastTarget = false;
            DecryptionUIHelpers.Stretch(go.GetComponent<RectTransform>());
            go.SetActive(false);
        }

        /// <summary>
        /// Picks a UV rect that fills the screen without stretching and crops the excess axis
        /// evenly on both sides. Example: a 2000×1000 texture (aspect 2) on a 1080×1920 screen
        /// (aspect 0.5625) gives w = 0.28125 and x = 0.359375, which shows the middle vertical
        /// strip. A missing image or texture, or a zero-sized texture, resets the rect to full.
        /// </summary>
        private static void ApplyCoverCrop(RawImage image, Texture texture)
        {
            if (image == null || texture == null || texture.width <= 0 || texture.height <= 0)
            {
                if (image != null) image.uvRect = new Rect(0f, 0f, 1f, 1f);
                return;
            }

            // Uses the real screen size, not the canvas size; the casts avoid integer division.
            float screenAspect = (float)Screen.width / Screen.height;
            float texAspect = (float)texture.width / texture.height;

            if (texAspect > screenAspect)
            {
                float w = screenAspect / texAspect;
                image.uvRect = new Rect((1f - w) * 0.5f, 0f, w, 1f);
            }
            else
            {
                float h = texAspect / screenAspect;
                image.uvRect = new Rect(0f, (1f - h) * 0.5f, 1f, h);
            }
        }

        private static RectTransform CreateChild(RectTransform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            DecryptionUIHelpers.Stretch(rt);
            return rt;
        }

        /// <summary>
        /// Each slot is anchored to the center of SlotsRoot, so its anchored position is an offset
        /// from the screen center. Its rect is cached for later position lookups, and every slot
        /// starts empty.
        /// </summary>
        private void BuildSlots()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                var slotGo = new GameObject($"Slot_{i}", typeof(RectTransform), typeof(DecryptionSlotUI));
                slotGo.transform.SetParent(_slotsRoot, false);
                var rt = slotGo.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = _slotTextSize;
                rt.anchoredPosition = i < _slotAnchoredPositions.Length
                    ? _slotAnchoredPositions[i]
                    : Vector2.zero;
                _slotRects[i] = rt;

                _slots[i] = slotGo.GetComponent<DecryptionSlotUI>();
                _slots[i].Build(_slotFontSize, _slotTextSize.y);
                _slots[i].SetEmpty();
            }
        }

        /// <summary>
        /// Reapplies positions, then starts the preview. The loop exits at once if no round is
        /// active, and RefreshMachineVisibility restarts it when the slots are shown.
        /// </summary>
        private void Start()
        {
            ApplySlotPositions();

            if (slotRollingPreview)
            {
                StartSlotRollingPreview();
            }
        }

        private void ApplySlotPositions()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                // Skips slots that have no rect yet.
                if (_slotRects[i] == null) continue;
                _slotRects[i].anchoredPosition = i < _slotAnchoredPositions.Length
                    ? _slotAnchoredPositions[i]
                    : Vector2.zero;
            }
        }

        /// <summary>
        /// Starts a new round. It unlocks every slot, drops a running attempt animation without
        /// releasing the controller, resets the backlog and restarts the preview so fresh letters
        /// snap in.
        /// </summary>
        private void OnPasswordGenerated(string password)
        {
            for (int i = 0; i < SlotCount; i++)
            {
                _lockedSlots[i] = false;
            }

            // 开新房间: 清掉上一局残留的破译用户头像
            for (int i = 0; i < SlotCount; i++)
                _slots[i].ClearSolverAvatar();

            CancelAttemptAnimationCoroutine(false);
            _timingBacklog = 0;

            if (slotRollingPreview)
            {
                StartSlotRollingPreview();
            }
        }

        /// <summary>
        /// Stops the attempt coroutine and clears its slot marker, watchdog time and flying sprite.
        /// With releaseControllerLock true it also calls ForceCompleteActiveAttemptAnimation, since
        /// the stopped coroutine will never reach its own CompleteActiveAttempt call.
        /// </summary>
        private void CancelAttemptAnimationCoroutine(bool releaseControllerLock)
        {
            if (_attemptCoroutine != null)
            {
                StopCoroutine(_attemptCoroutine);
                _attemptCoroutine = null;
            }

            _guessAnimSlot = -1;
            _animWatchdogSeconds = 0f;
            HideFlyingGuess();

            if (releaseControllerLock)
            {
                _controller?.ForceCompleteActiveAttemptAnimation();
            }
        }

        private void Update()
        {
            // Visibility runs first: if the round has ended it cancels the coroutine, so the
            // watchdog then finds none and resets.
            RefreshMachineVisibility();
            TickAttemptAnimationWatchdog();
        }

        /// <summary>
        /// Counts real time only while a coroutine runs in an active round, and any gap resets the
        /// count. Reaching 15 seconds cancels the animation and releases the controller.
        /// </summary>
        private void TickAttemptAnimationWatchdog()
        {
            if (_attemptCoroutine == null || _controller == null || !_controller.RoundActive)
            {
                _animWatchdogSeconds = 0f;
                return;
            }

            _animWatchdogSeconds += Time.unscaledDeltaTime;
            if (_animWatchdogSeconds < AnimWatchdogTimeoutSeconds) return;

            Debug.LogWarning("[DecryptionDynamicUIView] 破译动画超时,强制释放队列。");
            CancelAttemptAnimationCoroutine(true);
        }

        private void RefreshMachineVisibility()
        {
            bool show = _controller != null && _controller.RoundActive;
            // Proceeds only when the wanted state differs from activeSelf, so the work below runs
            // on transitions, not every frame.
            if (_slotsRoot == null || _slotsRoot.gameObject.activeSelf == show) return;

            _slotsRoot.gameObject.SetActive(show);
            // When hiding, it stops the preview and the attempt animation and releases the
            // controller; when showing, it restarts the preview.
            if (!show)
            {
                StopSlotRollingPreview();
                CancelAttemptAnimationCoroutine(true);
                return;
            }

            if (slotRollingPreview)
            {
                StartSlotRollingPreview();
            }
        }

        private void StopSlotRollingPreview()
        {
            if (_previewCoroutine == null) return;
            StopCoroutine(_previewCoroutine);
            _previewCoroutine = null;
        }

        /// <summary>
        /// Always starts fresh: any running loop is stopped and the initialized flag is cleared, so
        /// the first pass snaps letters instead of rolling.
        /// </summary>
        private void StartSlotRollingPreview()
        {
            StopSlotRollingPreview();
            _previewInitialized = false;
            _previewCoroutine = StartCoroutine(SlotRollingPreviewLoop());
        }

        /// <summary>
        /// Runs until the preview is disabled, the controller is unbound or the round ends. Locked
        /// slots and the slot under a guess animation are skipped on every pass, so they keep their
        /// letters. The waits use real time, so timeScale does not change the pace.
        /// </summary>
        private IEnumerator SlotRollingPreviewLoop()
        {
            // Read once per loop start, so a changed interval takes effect only after a restart.
            float stepInterval = _rollStepInterval;
            // 滚动必须在下一步开始前完成，避免相邻步之间出现空白帧
            float rollDuration = stepInterval * 0.92f;
            while (slotRollingPreview && _controller != null && _controller.RoundActive)
            {
                if (!_previewInitialized)
                {
                    for (int i = 0; i < SlotCount; i++)
                    {
                        if (_lockedSlots[i] || i == _guessAnimSlot) continue;
                        char letter = PickRandomPreviewLetter(i);
                        _previewSlotLetters[i] = letter;
                        _slots[i].ShowReelLetter(letter);
                    }
                    _previewInitialized = true;
                    yield return new WaitForSecondsRealtime(stepInterval);
                    continue;
                }

                for (int i = 0; i < SlotCount; i++)
                {
                    if (_lockedSlots[i] || i == _guessAnimSlot) continue;
                    char letter = PickRandomPreviewLetter(i);
                    _previewSlotLetters[i] = letter;
                    _slots[i].RollReelTo(letter, rollDuration);
                }

                // 只等一个间隔后立刻开启下一步滚动(中间不插消隐，避免空白帧)
                yield return new WaitForSecondsRealtime(stepInterval);
            }
        }

        /// <summary>
        /// Draws up to six times for a letter that differs from the slot's current one, then
        /// returns one more draw that may repeat it. With 26 letters, six repeats in a row happen
        /// with probability (1/26)^6.
        /// </summary>
        private char PickRandomPreviewLetter(int slotIndex)
        {
            char current = _previewSlotLetters[slotIndex];
            for (int i = 0; i < 6; i++)
            {
                char c = (char)('A' + UnityEngine.Random.Range(0, LetterCount));
                if (c != current) return c;
            }

            return (char)('A' + UnityEngine.Random.Range(0, LetterCount));
        }

        /// <summary>
        /// Raises the backlog to the controller's pending count when that is larger, and stops any
        /// running attempt coroutine without releasing the controller. It then starts the new
        /// animation with a fresh watchdog.
        /// </summary>
        private void OnAttemptStarted(DecryptAttempt attempt)
        {
            if (_controller != null)
            {
                _timingBacklog = Mathf.Max(_timingBacklog, _controller.PendingAttemptCount);
            }

            if (_attemptCoroutine != null)
            {
                StopCoroutine(_attemptCoroutine);
                _attemptCoroutine = null;
            }

            _animWatchdogSeconds = 0f;
            _attemptCoroutine = StartCoroutine(PlayGuessAttemptAnimation(attempt));
        }

        /// <summary>
        /// Plays one attempt: the letter flies from a random point to the target slot and pulses,
        /// then the slot's burst and lock or wrong effects play, and finally the controller is
        /// signalled. Each yielded slot routine is waited on until it finishes.
        /// </summary>
        private IEnumerator PlayGuessAttemptAnimation(DecryptAttempt attempt)
        {
            AutoGuessStep?.Invoke(attempt.Sender, attempt.Letter, attempt.IsCorrect);

            EnsureFlyingGuess();

            int slot = attempt.TargetSlot;
            // Marking the slot stops the preview from rolling over the guessed letter.
            _guessAnimSlot = slot;

            // A locked slot keeps its solved letter; otherwise the guessed letter is shown at
            // once.
            if (!_lockedSlots[slot])
            {
                _slots[slot].ShowReelLetter(attempt.Letter);
            }

            SetupFlyingGuess(attempt);

            AttemptAnimTiming timing = ResolveAttemptTiming(attempt.IsCorrect);

            // Both end points are in the dynamic layer's local space, the same space the flying
            // root is positioned in.
            Vector2 endLetter = GetSlotCenterLocal(slot);
            Vector2 startLetter = GetRandomFlyingStartLetterLocal(endLetter);

            _flyingRoot.anchoredPosition = GetFlyingRootPosForLetter(startLetter, endLetter);

            float flyDur = timing.Fly;
            float age = 0f;
            while (age < flyDur)
            {
                age += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(age / flyDur);
                // Ease-out curve 1-(1-p)^2: halfway through the time, p = 0.5 becomes 0.75 of the
                // distance, so the letter slows as it arrives.
                p = 1f - (1f - p) * (1f - p);

                Vector2 currentLetter = Vector2.Lerp(startLetter, endLetter, p);
                _flyingRoot.anchoredPosition = GetFlyingRootPosForLetter(currentLetter, endLetter);

                // The trail brightens from 0.35 to 0.95 alpha as the flight progresses.
                float trailAlpha = Mathf.Lerp(0.35f, 0.95f, p);
                _flyingTrail.color = new Color(
                    DecryptionUIHelpers.NeonGreen.r,
                    DecryptionUIHelpers.NeonGreen.g,
                    DecryptionUIHelpers.NeonGreen.b,
                    trailAlpha);

                yield return null;
            }

            // With the same start and end points the rotation keeps its last heading, so the root
            // stays aligned with the path it flew.
            _flyingRoot.anchoredPosition = GetFlyingRootPosForLetter(endLetter, endLetter);

            float impactDur = timing.Impact;
            float impactAge = 0f;
            // Captured so the pulse scales relative to it and it can be restored after feedback.
            Vector3 letterBaseScale = _flyingLetter.transform.localScale;
            while (impactAge < impactDur)
            {
                impactAge += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(impactAge / impactDur);

                // Grows to 1.28 over the first 35% of the impact, then shrinks to 0.85 by the end;
                // p = 0.35 is the peak.
                float scale = p < 0.35f
                    ? Mathf.Lerp(1f, 1.28f, p / 0.35f)
                    : Mathf.Lerp(1.28f, 0.85f, (p - 0.35f) / 0.65f);
                _flyingLetter.transform.localScale = letterBaseScale * scale;
                yield return null;
            }

            // The flyer is hidden before the slot's own burst plays.
            HideFlyingGuess();
            yield return _slots[slot].PlayImpactBurst(timing.Burst, attempt.IsCorrect);

            if (attempt.IsCorrect)
            {
                // Locking before the effects stops the preview from touching this slot from now
                // on.
                _lockedSlots[slot] = true;
                _slots[slot].SetLocked(attempt.Letter);

                _slots[slot].SetSolverAvatar(attempt.Sender.UserId, attempt.Sender.UserName);

                // Feedback time is split 65% for the lock effect and 35% for a pause after it.
                yield return _slots[slot].PlayLockEffect(timing.Feedback * 0.65f, 1.15f);

                float pauseUsed = timing.Feedback * 0.35f;
                if (pauseUsed > 0f)
                {
                    yield return new WaitForSecondsRealtime(pauseUsed);
                }
            }
            else
            {
                yield return _slots[slot].PlayWrongFlash(timing.Feedback);
            }

            _guessAnimSlot = -1;
            _flyingLetter.transform.localScale = letterBaseScale;
            // Cleared before notifying the controller, so that if a new attempt starts during that
            // call, it finds no stale handle to stop this finishing routine.
            _attemptCoroutine = null;

            // At most this attempt remains queued, so the burst is over and the next attempt times
            // itself from the live count.
            if (_controller != null && _controller.PendingAttemptCount <= 1)
            {
                _timingBacklog = 0;
            }

            _controller?.CompleteActiveAttempt();
        }

        /// <summary>
        /// Real-time seconds for the four phases of one attempt animation.
        /// </summary>
        private readonly struct AttemptAnimTiming
        {
            public readonly float Fly;
            public readonly float Impact;
            public readonly float Burst;
            public readonly float Feedback;

            public AttemptAnimTiming(float fly, float impact, float burst, float feedback)
            {
                Fly = fly;
                Impact = impact;
                Burst = burst;
                Feedback = feedback;
            }
        }

        /// <summary>
        /// Uses the held backlog, else the controller's pending count, else 1, and never less than
        /// 1. Example: a backlog of 10 gives a total of 1.5 and a budget of 0.15. A correct guess's
        /// base sum of 1.29 then gives scale ≈ 0.116, so at speed 1 fly ≈ 0.049, impact and burst ≈
        /// 0.019 are raised to the 0.025 floor, and feedback ≈ 0.064. The floors can push the sum
        /// slightly over budget.
        /// </summary>
        private AttemptAnimTiming ResolveAttemptTiming(bool isCorrect)
        {
            int backlog = Mathf.Max(1, _timingBacklog > 0
                ? _timingBacklog
                : _controller != null ? _controller.PendingAttemptCount : 1);

            // 动画节奏:估算 N 条猜测的总时长,按 N 折成单条预算。
            // 总时长随积压单调增长(5 条≈1s,10 条≈1.5s,20 条≈2.5s,
            // 此后每多 1 条再追加 0.05s)，避免大量堆积时一条接一条且时长恒定
            float totalBacklogDur = TotalBacklogDuration(backlog);
            float budget = totalBacklogDur / backlog;

            float baseFly  = _flyDuration;
            float baseImp  = _impactDuration;
            // Burst reuses the impact duration as its base.
            float baseBurst = _impactDuration;
            float baseFeedback = isCorrect ? _correctHoldDuration : _wrongFlashDuration;
            float baseTotal = baseFly + baseImp + baseBurst + baseFeedback;
            // Guards against dividing by zero when every base duration is set to zero.
            if (baseTotal <= 0.001f) baseTotal = 1f;
            float scale = budget / baseTotal;

            float inv = 1f / AvatarFlySpeed;
            return new AttemptAnimTiming(
                Mathf.Max(_minFlyDuration * inv, baseFly * scale * inv),
                Mathf.Max(_minPhaseDuration * inv, baseImp * scale * inv),
                Mathf.Max(_minPhaseDuration, baseBurst * scale),
                Mathf.Max(_minPhaseDuration, baseFeedback * scale));
        }

        /// <summary>
        /// Piecewise linear in the count, clamped to at least 1. Examples: 3 gives 0.925, 15 gives
        /// 2.0 and 30 gives 3.0 seconds.
        /// </summary>
        private static float TotalBacklogDuration(int count)
        {
            count = Mathf.Max(1, count);
            if (count <= 5)
            {
                return Mathf.Lerp(0.85f, 1.0f, (count - 1) / 4f);
            }

            if (count <= 10)
            {
                return Mathf.Lerp(1.0f, 1.5f, (count - 5) / 5f);
            }

            if (count <= 20)
            {
                return Mathf.Lerp(1.5f, 2.5f, (count - 10) / 10f);
            }

            return 2.5f + (count - 20) * 0.05f;
        }

        /// <summary>
        /// The flyer is reused between attempts, so its letter, colours, scale and rotation are
        /// reset here each time.
        /// </summary>
        private void SetupFlyingGuess(DecryptAttempt attempt)
        {
            _flyingLetter.text = attempt.Letter.ToString();
            _flyingLetter.color = Color.white;
            // The avatar texture comes from AvatarTextureProvider, keyed by the sender's id and
            // name.
            _flyingAvatar.texture = AvatarTextureProvider.Get(attempt.Sender.UserId, attempt.Sender.UserName);
            _flyingTrail.color = new Color(DecryptionUIHelpers.NeonGreen.r, DecryptionUIHelpers.NeonGreen.g,
                DecryptionUIHelpers.NeonGreen.b, 0.45f);
            _flyingLetter.transform.localScale = Vector3.one;
            _flyingRoot.localRotation = Quaternion.identity;
            _flyingRoot.gameObject.SetActive(true);
        }

        private void HideFlyingGuess()
        {
            if (_flyingRoot != null)
                _flyingRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Turns the root toward the target, then returns the root position that puts the letter,
        /// FlyingLetterLead ahead along the root's x axis, at letterLocal. Example: heading right
        /// at angle 0 with the letter at (100, 0) gives a root at (28, 0).
        /// </summary>
        private Vector2 GetFlyingRootPosForLetter(Vector2 letterLocal, Vector2 targetLocal)
        {
            UpdateFlyingGuessRotation(letterLocal, targetLocal);

            float rootAngleRad = _flyingRoot.localEulerAngles.z * Mathf.Deg2Rad;
            Vector2 travelDir = new Vector2(
                Mathf.Cos(rootAngleRad),
                Mathf.Sin(rootAngleRad)) * FlyingLetterLead;

            return letterLocal - travelDir;
        }

        private void UpdateFlyingGuessRotation(Vector2 from, Vector2 to)
        {
            Vector2 dir = to - from;
            // A near-zero direction keeps the previous rotation instead of taking an arbitrary
            // atan2 angle.
            if (dir.sqrMagnitude < 0.001f) return;

            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            _flyingRoot.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        /// <summary>
        /// Built lazily on the first attempt and reused after that. As a later child of the
        /// stretched dynamic layer, it draws above the slots and shares the layer's local
        /// coordinates.
        /// </summary>
        private void EnsureFlyingGuess()
        {
            if (_flyingRoot != null) return;

            var rootGo = new GameObject("FlyingGuess", typeof(RectTransform));
            rootGo.transform.SetParent(_dynamicLayer, false);
            _flyingRoot = rootGo.GetComponent<RectTransform>();
            _flyingRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _flyingRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _flyingRoot.pivot = new Vector2(0.5f, 0.5f);
            _flyingRoot.sizeDelta = new Vector2(178f, 60f);

            // Along the root's x axis, the letter sits at +72, the avatar at +6, and the trail's
            // right edge at -44, so the trail extends behind the avatar in the direction of
            // travel.
            _flyingLetter = DecryptionUIHelpers.CreateTmp(
                _flyingRoot, "Letter", _slotFontSize * 0.82f, TextAlignmentOptions.Center);
            RectTransform letterRt = _flyingLetter.rectTransform;
            letterRt.anchorMin = new Vector2(0.5f, 0.5f);
            letterRt.anchorMax = new Vector2(0.5f, 0.5f);
            letterRt.pivot = new Vector2(0.5f, 0.5f);
            letterRt.anchoredPosition = new Vector2(FlyingLetterLead, 0f);
            letterRt.sizeDelta = new Vector2(78f, 78f);
            _flyingLetter.outlineWidth = 0.22f;
            _flyingLetter.outlineColor = new Color(0f, 0.55f, 0.28f, 0.9f);

            var avatarRootGo = new GameObject("Avatar", typeof(RectTransform));
            avatarRootGo.transform.SetParent(_flyingRoot, false);
            RectTransform avatarRootRt = avatarRootGo.GetComponent<RectTransform>();
            avatarRootRt.anchorMin = new Vector2(0.5f, 0.5f);
            avatarRootRt.anchorMax = new Vector2(0.5f, 0.5f);
            avatarRootRt.pivot = new Vector2(0.5f, 0.5f);
            avatarRootRt.anchoredPosition = new Vector2(FlyingAvatarX, 0f);
            avatarRootRt.sizeDelta = new Vector2(60f, 60f);

            // The 52-unit face is created after the 60-unit border, so it draws on top and leaves
            // a 4-unit green ring.
            _flyingAvatarBorder = CreateFlyingRawImage(avatarRootGo.transform, "Border", 60f);
            _flyingAvatarBorder.texture = FlyingAvatarBorderTexture;

            _flyingAvatar = CreateFlyingRawImage(avatarRootGo.transform, "Face", 52f);

            var trailGo = new GameObject("Trail", typeof(RectTransform));
            trailGo.transform.SetParent(_flyingRoot, false);
            RectTransform trailRt = trailGo.GetComponent<RectTransform>();
            trailRt.anchorMin = new Vector2(0.5f, 0.5f);
            trailRt.anchorMax = new Vector2(0.5f, 0.5f);
            trailRt.pivot = new Vector2(1f, 0.5f);
            trailRt.anchoredPosition = new Vector2(FlyingTrailX, 0f);
            trailRt.sizeDelta = new Vector2(46f, 8f);
            _flyingTrail = trailGo.AddComponent<Image>();
            _flyingTrail.sprite = DecryptionUIHelpers.WhiteSprite;
            _flyingTrail.raycastTarget = false;

            // Stays hidden until SetupFlyingGuess activates it.
            _flyingRoot.gameObject.SetActive(false);
        }

        private static RawImage CreateFlyingRawImage(Transform parent, string name, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            var image = go.AddComponent<RawImage>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds a 64×64 disc whose alpha is 1 inside radius 0.5 and falls to 0 over about one
        /// pixel at the edge, because (0.5 - dist) * size measures distance in pixels. Example: a
        /// pixel whose center is half a pixel inside the edge gets alpha 0.5. Apply(false, true)
        /// uploads the texture without mipmaps and makes it no longer readable.
        /// </summary>
        private static Texture2D FlyingAvatarBorderTexture
        {
            get
            {
                if (_flyingAvatarBorderTex != null) return _flyingAvatarBorderTex;

                const int size = 64;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                var pixels = new Color[size * size];
                Color edge = DecryptionUIHelpers.NeonGreen;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x + 0.5f) / size - 0.5f;
                        float dy = (y + 0.5f) / size - 0.5f;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        float alpha = Mathf.Clamp01((0.5f - dist) * size);
                        pixels[y * size + x] = new Color(edge.r, edge.g, edge.b, alpha);
                    }
                }

                tex.SetPixels(pixels);
                tex.Apply(false, true);
                _flyingAvatarBorderTex = tex;
                return tex;
            }
        }

        // ----------------- 起点 / 坐标 -----------------

        private Vector2 GetRandomFlyingStartLetterLocal(Vector2 targetLocal)
        {
            // Tries up to 16 random points inside the screen margins, converted to layer space,
            // and takes the first that is at least the minimum distance from the target.
            float marginX = Screen.width * _flyScreenMargin;
            float marginY = Screen.height * _flyScreenMargin;
            float minStartDist = Screen.width * _flyMinStartDistance;
            float minStartDistSq = minStartDist * minStartDist;

            for (int attempt = 0; attempt < 16; attempt++)
            {
                Vector2 screenPoint = new Vector2(
                    UnityEngine.Random.Range(marginX, Screen.width - marginX),
                    UnityEngine.Random.Range(marginY, Screen.height - marginY));
                Vector2 local = GetLayerLocalPoint(screenPoint);
                Vector2 delta = local - targetLocal;
                if (delta.sqrMagnitude >= minStartDistSq)
                {
                    return local;
                }
            }

            // Fallback: a random point on one margin edge, chosen without the distance check.
            // Screen y runs up from the bottom, so side 2 is the bottom edge and the last case is
            // the top.
            int side = UnityEngine.Random.Range(0, 4);
            Vector2 screenPos = side switch
            {
                0 => new Vector2(marginX, UnityEngine.Random.Range(marginY, Screen.height - marginY)),
                1 => new Vector2(Screen.width - marginX, UnityEngine.Random.Range(marginY, Screen.height - marginY)),
                2 => new Vector2(UnityEngine.Random.Range(marginX, Screen.width - marginX), marginY),
                _ => new Vector2(UnityEngine.Random.Range(marginX, Screen.width - marginX), Screen.height - marginY)
            };
            return GetLayerLocalPoint(screenPos);
        }

        /// <summary>
        /// Goes via screen space: the slot rect's center is turned into a world point, projected
        /// with a null camera as overlay canvases use, and then mapped into the dynamic layer.
        /// </summary>
        private Vector2 GetSlotCenterLocal(int slotIndex)
        {
            RectTransform target = _slotRects[slotIndex];
            Vector3 world = target.TransformPoint(target.rect.center);
            return GetLayerLocalPoint(RectTransformUtility.WorldToScreenPoint(null, world));
        }

        /// <summary>
        /// Overlay canvases need a null camera for this conversion; other modes use the canvas's
        /// world camera. The bool result is ignored, so the out value is returned as given.
        /// </summary>
        private Vector2 GetLayerLocalPoint(Vector2 screenPoint)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _dynamicLayer,
                screenPoint,
                _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera,
                out Vector2 local);
            return local;
        }

        private void OnValidate()
        {
            // Acts only during play and after the slots are built, so inspector position edits
            // move the slots live.
            if (!Application.isPlaying || _slots[0] == null) return;
            ApplySlotPositions();
        }
    }
}

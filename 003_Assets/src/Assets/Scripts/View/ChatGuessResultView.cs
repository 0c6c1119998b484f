/*
 * Shows the outcome of each decryption attempt as a short-lived IMGUI row, and shows gift-boost
 * toasts under the machine area. Bind subscribes to four controller events. A completed attempt is
 * queued as a PendingPop. Update moves queued pops into visible Entry rows at a paced interval,
 * ages rows and toasts by unscaled time, and removes the ones that have expired. OnGUI then draws
 * whatever is left. A new password clears all state. The start of unboxing blocks new pops until
 * the next StopAll, and while the controller reports IsUnboxing, Update clears rows and OnGUI
 * draws nothing.
 */
using System.Collections.Generic;
using DecipheringMaster.Game;
using DecipheringMaster.Messaging;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 破译结果 UI（MVC 表现层）：判定通知 → 出现 → 停留 → 淡出 → 消失。
    /// 队列积压时压缩出队间隔，需保持 Unity 逐帧绘制。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ChatGuessResultView : MonoBehaviour
    {
        /// <summary>
        /// Seconds between dequeues while the backlog is small. Once more than MaxVisible - 1
        /// (three) pops are waiting, CompressDrainInterval applies instead.
        /// </summary>
        private const float BaseDrainInterval = 0.12f;
        private const float CompressDrainInterval = 0.05f;
        /// <summary>
        /// Seconds a row stays fully opaque before it starts to fade. Rows flagged Compress use
        /// CompressHoldDuration. A normal row lives 0.55 + 0.75 = 1.3 s and a compressed row 0.08 +
        /// 0.75 = 0.83 s before CullEntries removes it.
        /// </summary>
        private const float HoldDuration = 0.55f;
        private const float CompressHoldDuration = 0.08f;
        private const float ExitFadeDuration = 0.75f;
        /// <summary>
        /// A toast fades linearly over this whole span and is removed once its age passes it.
        /// </summary>
        private const float GiftToastDuration = 2.2f;
        /// <summary>
        /// Caps how many Entry rows are kept, and divides the result area into that many row slots.
        /// </summary>
        private const int MaxVisible = 4;

        private DecryptionGameController _controller;
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Queue<PendingPop> _pending = new Queue<PendingPop>();
        private readonly List<GiftToast> _giftToasts = new List<GiftToast>();
        /// <summary>
        /// Accumulated unscaled time not yet spent on dequeues. The leftover carries over between
        /// frames.
        /// </summary>
        private float _drainTimer;
        /// <summary>
        /// Set when unboxing starts. Only StopAll or Unbind clear it again.
        /// </summary>
        private bool _blockNewPops;

        public void Bind(DecryptionGameController controller, PasswordGuessView passwordView = null)
        {
            // Unbinding first means a rebind never leaves handlers attached to the previous
            // controller, and it starts from empty lists.
            Unbind();
            _controller = controller;
            if (_controller != null)
            {
                _controller.PasswordGenerated += OnPasswordGenerated;
                _controller.AttemptAnimationComplete += OnAttemptComplete;
                _controller.GiftBoostReceived += OnGiftBoost;
                _controller.UnboxingStarted += OnUnboxingStarted;
            }
        }

        private void Unbind()
        {
            if (_controller != null)
            {
                _controller.PasswordGenerated -= OnPasswordGenerated;
                _controller.AttemptAnimationComplete -= OnAttemptComplete;
                _controller.GiftBoostReceived -= OnGiftBoost;
                _controller.UnboxingStarted -= OnUnboxingStarted;
            }

            // Clears every list along with the controller reference, so nothing queued for the old
            // controller survives a rebind.
            _controller = null;
            _entries.Clear();
            _pending.Clear();
            _giftToasts.Clear();
            _blockNewPops = false;
        }

        private void OnDestroy()
        {
            // Detaches from the controller's events.
            Unbind();
        }

        private void OnPasswordGenerated(string _)
        {
            // A new password clears all rows, the queue and the toasts. This also lifts the
            // unboxing block.
            StopAll();
        }

        private void OnUnboxingStarted(UnboxInfo _)
        {
            // This only stops new attempts from being queued. Rows that are already queued or
            // visible are cleared by Update while the controller reports IsUnboxing.
            _blockNewPops = true;
        }

        private void OnGiftBoost(GiftBoostNotice notice)
        {
            // Toasts are not capped. Each new one is drawn one stride below the previous one until
            // it expires.
            _giftToasts.Add(new GiftToast
            {
                GiftName = notice.GiftName,
                Attempts = notice.AttemptsAdded,
                UserName = UserNameOf(notice.Sender),
                Age = 0f
            });
        }

        private void OnAttemptComplete(DecryptAttempt attempt)
        {
            // Attempts that complete while blocked are dropped, not deferred.
            if (_blockNewPops)
            {
                return;
            }

            _pending.Enqueue(new PendingPop
            {
                Sender = attempt.Sender,
                Letter = attempt.Letter,
                Success = attempt.IsCorrect,
                SlotIndex = attempt.TargetSlot,
                Compress = attempt.CompressAnimation
            });
        }

        /// <summary>
        /// Resets everything, including the drain timer, so the next pop after a new password
        /// starts from a clean pace.
        /// </summary>
        private void StopAll()
        {
            _blockNewPops = false;
            _entries.Clear();
            _pending.Clear();
            _giftToasts.Clear();
            _drainTimer = 0f;
        }

        private void Update()
        {
            // During unboxing nothing drains or ages. Rows are cleared once, and then the method
            // returns every frame.
            if (_controller != null && _controller.IsUnboxing)
            {
                if (_entries.Count > 0 || _pending.Count > 0)
                {
                    StopAll();
                }
                return;
            }

            // Unscaled time keeps the pop-ups moving even if Time.timeScale is changed.
            var unscaled = Time.unscaledDeltaTime;

            // While blocked, the queue is left alone, but existing rows and toasts below still age
            // and expire.
            if (!_blockNewPops)
            {
                _drainTimer += unscaled;
                // The interval is re-read on each pass, so one long frame can dequeue several
                // pops. Example: 5 pending with a timer of 0.11 gives a dequeue at 0.05 (4 left,
                // timer 0.06), then another at 0.05 (3 left, timer 0.01). With 3 left the interval
                // is back to 0.12, so the loop stops.
                while (_pending.Count > 0 && _drainTimer >= EffectiveDrainInterval())
                {
                    _drainTimer -= EffectiveDrainInterval();
                    SpawnPopUp(_pending.Dequeue());
                }

                if (_pending.Count == 0)
                {
                    // Capping the timer at one interval stops idle time from building credit for a
                    // burst. The next pop after an idle spell still shows on the following frame.
                    _drainTimer = Mathf.Min(_drainTimer, EffectiveDrainInterval());
                }
            }

            // Entries age every frame, whatever the drain state.
            CullEntries(unscaled);
            UpdateGiftToasts(unscaled);
        }

        private void SpawnPopUp(PendingPop pending)
        {
            _entries.Add(new Entry
            {
                Letter = pending.Letter,
                Success = pending.Success,
                SlotIndex = pending.SlotIndex,
                UserName = UserNameOf(pending.Sender),
                Avatar = AvatarTextureProvider.Get(pending.Sender.UserId, pending.Sender.UserName),
                Age = 0f,
                Compress = pending.Compress
            });

            // New entries are appended, so index 0 is the oldest. Trimming from the front keeps
            // the newest four.
            while (_entries.Count > MaxVisible)
            {
                _entries.RemoveAt(0);
            }
        }

        private void OnGUI()
        {
            // A lower GUI.depth draws on top of OnGUI output with a higher depth.
            GUI.depth = -100;
            if (_controller != null && _controller.IsUnboxing)
            {
                return;
            }

            // Must run before any drawing, because DrawGiftToasts and DrawEntry use the styles and
            // the white texture it creates.
            EnsureResources();

            // Toasts are drawn even when there are no result rows.
            DrawGiftToasts();

            if (_entries.Count == 0)
            {
                return;
            }

            // The area is split into MaxVisible equal slots, and drawing starts in the bottom
            // slot.
            var region = PortraitLayout.ChatResultArea();
            var rowHeight = region.height / MaxVisible;
            var y = region.yMax - rowHeight;

            // Walks from newest to oldest, so the newest row sits at the bottom and older ones
            // stack upward. Each step up is 0.85 of a row, so neighbouring rows overlap slightly.
            for (var i = _entries.Count - 1; i >= 0; i--)
            {
                var entry = _entries[i];
                var hold = entry.Compress ? CompressHoldDuration : HoldDuration;
                // Full opacity during the hold, then a linear fade. Example: a normal entry aged
                // 0.925 s gives 1 - (0.925 - 0.55) / 0.75 = 0.5.
                var alpha = entry.Age <= hold
                    ? 1f
                    : 1f - Mathf.Clamp01((entry.Age - hold) / ExitFadeDuration);

                // Nearly invisible rows are skipped and do not take up a slot, so the rows above
                // them shift down.
                if (alpha <= 0.02f)
                {
                    continue;
                }

                var row = new Rect(region.x, y, region.width, rowHeight);
                DrawEntry(row, entry, alpha);
                y -= rowHeight * 0.85f;
            }
        }

        private void DrawGiftToasts()
        {
            if (_giftToasts.Count == 0)
            {
                return;
            }

            var machine = PasswordGuessView.MachineArea();
            // The font is 45% of the toast height, with a minimum of 12. Example: a screen 1920 px
            // high gives a toast height of 86.4 and a font size of (int)38.88 = 38.
            var fontSize = Mathf.Max(12, (int)(Screen.height * 0.045f * 0.45f));
            var toastHeight = Screen.height * 0.045f;
            _giftToastStyle.fontSize = fontSize;

            const float toastGap = 4f;
            var toastStride = toastHeight + toastGap;

            for (var i = 0; i < _giftToasts.Count; i++)
            {
                var toast = _giftToasts[i];
                var alpha = 1f - Mathf.Clamp01(toast.Age / GiftToastDuration);
                // Toasts start 8 px below the machine area and follow in list order, so the oldest
                // one is on top.
                var rect = new Rect(
                    machine.x,
                    machine.yMax + 8f + i * toastStride,
                    machine.width,
                    toastHeight);

                // The background fades together with the text, but never goes above 75% opacity.
                DrawRect(rect, new Color(0f, 0.35f, 0.12f, 0.75f * alpha));
                GUI.color = new Color(0.22f, 1f, 0.42f, alpha);
                GUI.Label(
                    rect,
                    $"{Truncate(toast.UserName, 6)} · {toast.GiftName}  破译次数 +{toast.Attempts}",
                    _giftToastStyle);
                // Resets the tint so later IMGUI calls are not coloured by this toast.
                GUI.color = Color.white;
            }
        }

        private static string Truncate(string s, int max)
        {
            // Null or empty becomes "?". A longer string keeps its first max characters plus an
            // ellipsis, e.g. "abcdefgh" with max 6 gives "abcdef…".
            if (string.IsNullOrEmpty(s)) return "?";
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        private float EffectiveDrainInterval()
        {
            // Uses the faster interval only while more than three pops are waiting.
            return _pending.Count > MaxVisible - 1 ? CompressDrainInterval : BaseDrainInterval;
        }

        private void CullEntries(float unscaled)
        {
            // Walks backward so that RemoveAt does not skip the element that shifts into the freed
            // index.
            for (var i = _entries.Count - 1; i >= 0; i--)
            {
                _entries[i].Age += unscaled;
                var hold = _entries[i].Compress ? CompressHoldDuration : HoldDuration;
                // Removal happens once the age passes hold plus fade, which is the point where
                // OnGUI's alpha reaches zero.
                if (_entries[i].Age > hold + ExitFadeDuration)
                {
                    _entries.RemoveAt(i);
                }
            }
        }

        private void UpdateGiftToasts(float unscaled)
        {
            // Walks backward for the same reason as CullEntries. A toast is dropped once its
            // linear fade completes.
            for (var i = _giftToasts.Count - 1; i >= 0; i--)
            {
                _giftToasts[i].Age += unscaled;
                if (_giftToasts[i].Age > GiftToastDuration)
                {
                    _giftToasts.RemoveAt(i);
                }
            }
        }

        private void DrawEntry(Rect row, Entry entry, float alpha)
        {
            // The row background is green for a hit and red for a miss, at 28% of the row's
            // current alpha.
            var bg = entry.Success
                ? new Color(0f, 0.72f, 0.22f, 0.28f * alpha)
                : new Color(0.85f, 0f, 0f, 0.28f * alpha);
            DrawRect(row, bg);

            var accent = entry.Success ? new Color(0.18f, 1f, 0.38f, alpha) : new Color(1f, 0.2f, 0.2f, alpha);

            var pad = 4f;
            // Layout from the left: a square avatar half the row height, inset 3% of the width; a
            // letter column 0.42 row heights wide; the user name in the remaining space; and a
            // right-aligned status column 26% wide, with a 2% margin on the right.
            var avatarSize = row.height * 0.5f;
            var avatarRect = new Rect(row.x + row.width * 0.03f, row.center.y - avatarSize * 0.5f, avatarSize, avatarSize);

            var prevColor = GUI.color;
            GUI.color = Color.white;
            // The avatar is drawn untinted. If the entry has no avatar, the provider's fallback
            // texture is used.
            GUI.DrawTexture(avatarRect, entry.Avatar ?? AvatarTextureProvider.GetFallback(), ScaleMode.StretchToFill, true);

            // Font sizes scale with the row height and have minimum sizes, so very short rows stay
            // legible.
            _letterStyle.fontSize = Mathf.Max(10, (int)(row.height * 0.34f));
            _nameStyle.fontSize = Mathf.Max(8, (int)(row.height * 0.22f));
            _resultStyle.fontSize = Mathf.Max(7, (int)(row.height * 0.18f));

            var letterWidth = row.height * 0.42f;
            GUI.color = accent;
            GUI.Label(new Rect(avatarRect.xMax + pad, row.y, letterWidth, row.height), entry.Letter.ToString(), _letterStyle);

            // A hit shows the target slot as a 1-based position, so SlotIndex 0 is shown as 1. A
            // miss shows "DENIED".
            var status = entry.Success ? $"第{entry.SlotIndex + 1}位" : "DENIED";
            var textX = avatarRect.xMax + pad + letterWidth;
            var textWidth = row.width * 0.26f;
            // Whatever width is left between the letter column and the status column goes to the
            // name, minus a 2 px gap.
            var nameWidth = row.xMax - textWidth - textX - 2f;
            GUI.Label(
                new Rect(textX, row.y, nameWidth, row.height),
                Truncate(entry.UserName, 4),
                _nameStyle);

            GUI.Label(
                new Rect(row.xMax - textWidth - row.width * 0.02f, row.y, textWidth, row.height),
                status,
                _resultStyle);

            // Restores the caller's tint, which was saved before the avatar was drawn.
            GUI.color = prevColor;
        }

        private static string UserNameOf(LiveMessage sender)
        {
            // Reads sender.UserName directly and substitutes "?" when it is null or empty.
            return string.IsNullOrEmpty(sender.UserName) ? "?" : sender.UserName;
        }

        /// <summary>
        /// Snapshot of a completed attempt. Only the fields needed to build an Entry are kept while
        /// it waits in the queue.
        /// </summary>
        private struct PendingPop
        {
            public LiveMessage Sender;
            public char Letter;
            public bool Success;
            public int SlotIndex;
            public bool Compress;
        }

        /// <summary>
        /// A class rather than a struct, because CullEntries updates Age in place through the list
        /// indexer, which a struct element would not allow.
        /// </summary>
        private sealed class Entry
        {
            public char Letter;
            public bool Success;
            public int SlotIndex;
            public string UserName;
            public Texture2D Avatar;
            public float Age;
            public bool Compress;
        }

        /// <summary>
        /// A class for the same reason as Entry: UpdateGiftToasts changes Age through the list
        /// indexer.
        /// </summary>
        private sealed class GiftToast
        {
            public string GiftName;
            public int Attempts;
            public string UserName;
            public float Age;
        }

        /// <summary>
        /// Static and created once, so every instance of the view shares the same 1x1 texture that
        /// DrawRect tints.
        /// </summary>
        private static Texture2D _white;
        private GUIStyle _letterStyle;
        private GUIStyle _resultStyle;
        private GUIStyle _nameStyle;
        private GUIStyle _giftToastStyle;

        /// <summary>
        /// Each resource is created only on its first call. The styles copy GUI.skin.label, which
        /// EnsureResources reads from inside OnGUI.
        /// </summary>
        private void EnsureResources()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }

            if (_letterStyle == null)
            {
                _letterStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
            }

            if (_resultStyle == null)
            {
                _resultStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleRight,
                    fontStyle = FontStyle.Bold
                };
            }

            if (_nameStyle == null)
            {
                _nameStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold
                };
            }

            if (_giftToastStyle == null)
            {
                _giftToastStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
            }
        }

        /// <summary>
        /// Fills a rectangle by stretching the white texture under a temporary tint, then restores
        /// the previous tint.
        /// </summary>
        private static void DrawRect(Rect rect, Color color)
        {
            var prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, _white);
            GUI.color = prev;
        }
    }
}

/*
 * Runs a six-letter guessing game driven by live-stream events. Chat letters, likes and gifts each
 * become a decryption attempt aimed at one password slot. Correctness is decided when the attempt
 * is queued, and attempts are then shown one at a time: the presentation layer calls
 * CompleteActiveAttempt after each animation, which commits the slot and starts the next attempt.
 * Gift attempts sit in per-sender balances that are fed into the queue while fewer than six
 * attempts are pending. Once every slot is filled the phase moves through AccessGranted, board
 * picking (Unboxing) and Settling. Settlement pays each solver a share of the picked value, and
 * the controller then waits for BeginNextRound.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DecipheringMaster.Board;
using DecipheringMaster.Decryption;
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;

namespace DecipheringMaster.Game
{
    public sealed class DecryptionGameController : IDisposable
    {
        /// <summary>
        /// Password length and size of both slot arrays. It also caps how many attempts may be
        /// pending before gift balances stop draining, and it is the divisor for settlement shares.
        /// </summary>
        private const int SlotCount = 6;
        /// <summary>
        /// Once the queue holds at least this many attempts, new like and gift attempts are flagged
        /// Compress, and the flag is passed through to DecryptAttempt.
        /// </summary>
        private const int CompressBacklogThreshold = 6;
        /// <summary>
        /// Like attempts are refused once the queue reaches this depth; chat and gift attempts are
        /// not limited by it.
        /// </summary>
        private const int MaxLikeQueueDepth = 48;

        private readonly GameConfig _config;
        private readonly ILiveMessageSource _source;
        private readonly LetterPasswordGenerator _passwordGenerator;
        private readonly Random _random;
        private readonly ItemCatalog _itemCatalog;
        private readonly IRevealTargetSelector _revealSelector;
        /// <summary>
        /// When set, it is called every round with the forced limited kind (or null) to build a
        /// fresh board; when null, the existing board is reused with its reveals reset.
        /// </summary>
        private readonly Func<LimitedItemKind?, BoardGrid> _boardFactory;
        /// <summary>
        /// Asked whether a limited kind may appear in the given round index; a null callback lets
        /// every kind appear.
        /// </summary>
        private readonly Func<LimitedItemKind, int, bool> _limitedItemCanAppear;
        /// <summary>
        /// When it returns true, the round picks one of the two limited kinds 50/50, skipping the
        /// configured chances and the availability callback.
        /// </summary>
        private readonly Func<bool> _shouldGuaranteeLimitedSpawn;
        /// <summary>
        /// Told every round whether the forced limited item actually landed on the board; without a
        /// board factory it always receives false.
        /// </summary>
        private readonly Action<bool> _recordLimitedBoardSpawn;

        private string _password = "AAAAAA";
        /// <summary>
        /// Parallel to _slotFilled: an entry is only meaningful while the matching filled flag is
        /// set, and both arrays are cleared at the start of each round.
        /// </summary>
        private readonly LiveMessage[] _slotSolvers = new LiveMessage[SlotCount];
        private readonly bool[] _slotFilled = new bool[SlotCount];
        private BoardGrid _board;
        private int _roundIndex;
        private GamePhase _phase = GamePhase.Decrypting;
        private bool _running;
        private bool _disposed;
        /// <summary>
        /// Set once a round has settled; it blocks live messages and gift draining until
        /// BeginNextRound clears it.
        /// </summary>
        private bool _awaitingRoundTransition;
        /// <summary>
        /// FIFO of attempts whose slot and correctness were already decided at enqueue time,
        /// waiting to be animated.
        /// </summary>
        private readonly Queue<PendingAttempt> _attemptQueue = new Queue<PendingAttempt>();
        /// <summary>
        /// Keyed by UserId; solvers with an empty UserId never get an entry.
        /// </summary>
        private readonly Dictionary<string, ContributionEntry> _contributions = new Dictionary<string, ContributionEntry>();
        /// <summary>
        /// Gift attempts not yet queued, keyed by GiftBalanceKey. BeginRound does not clear this,
        /// so balances carry into later rounds.
        /// </summary>
        private readonly Dictionary<string, GiftBalance> _giftBalances = new Dictionary<string, GiftBalance>();
        private int _attemptIdCounter;
        /// <summary>
        /// _isAnimating and _activeAttempt are set together in TryStartNextAttempt and cleared
        /// together in CompleteActiveAttempt, so at most one attempt is shown at a time.
        /// </summary>
        private bool _isAnimating;
        private DecryptAttempt _activeAttempt;
        private UnboxLootGenerator.UnboxResult _pendingLoot;
        private int _revealedLootCount;
        private bool _picking;
        private LiveMessage _pickWinner;
        private List<PlacedItem> _pendingPickTargets;
        private List<PlacedItem> _picked;
        private int _picksTarget;
        private int _pickedScore;
        /// <summary>
        /// Limited kind chosen for this round; reset to null when the factory's board does not
        /// actually contain it.
        /// </summary>
        private LimitedItemKind? _forcedLimitedThisRound;
        private DateTime _roundDecryptStartedUtc;
        /// <summary>
        /// Reentrancy guard: enqueueing starts attempts and raises events, and a handler that
        /// completes the attempt would call DrainGiftBalances again while the outer pass is still
        /// running.
        /// </summary>
        private bool _drainingGiftBalances;

        public GiftDecryptionTable GiftTable { get; set; } = GiftDecryptionTable.Default;

        public bool DeferAutoDecryptPresentation { get; set; } = true;

        /// <summary>
        /// Invoked at the start of every gift, before the name and attempt count are looked up, so
        /// a handler can replace GiftTable first.
        /// </summary>
        public Action RefreshGiftTableBeforeHandle;

        public event Action<RoundInfo> RoundStarted;
        public event Action<string> PasswordGenerated;
        public event Action<GiftBoostNotice> GiftBoostReceived;
        public event Action<DecryptAttempt> AttemptStarted;
        public event Action<DecryptAttempt> AttemptAnimationComplete;
        public event Action<int, LiveMessage> SlotCracked;
        /// <summary>
        /// The handler receives the continuation that moves on to board picking and must invoke it;
        /// with no subscriber, picking starts immediately.
        /// </summary>
        public event Action<Action> AllSlotsDecrypted;
        public event Action<UnboxInfo> UnboxingStarted;
        public event Action<UnboxLootGenerator.LootItem, int, int> UnboxItemRevealed;
        public event Action<SettlementInfo> RoundSettled;
        public event Action<RoundInfo> RoundEnded;
        /// <summary>
        /// The int array carries the guessed letter's character code; the last argument is 0 for a
        /// correct guess and -1 for a wrong one.
        /// </summary>
        public event Action<LiveMessage, IReadOnlyList<int>, int> AutoDecryptionResolved;
        public event Action<LiveMessage, int, bool> ChatGuessResolved;
        public event Action<int, LiveMessage, Action> DecryptionSucceeded;
        public event Action<int> PickingStarted;
        public event Action<int, int> PickProgress;
        public event Action<PlacedItem, LiveMessage> ItemPicked;
        public event Action<RevealInfo> ItemRevealed;

        public BoardGrid Board
        {
            get { return _board; }
        }

        public string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// Lowest unfilled index, or SlotCount (6) once every slot is filled.
        /// </summary>
        public int CurrentSlot
        {
            get
            {
                for (int i = 0; i < SlotCount; i++)
                {
                    if (!_slotFilled[i])
                    {
                        return i;
                    }
                }

                return SlotCount;
            }
        }

        public bool Running
        {
            get { return _running; }
        }

        public GamePhase Phase
        {
            get { return _phase; }
        }

        public bool IsDecrypting
        {
            get { return _phase == GamePhase.Decrypting; }
        }

        public bool IsUnboxing
        {
            get { return _phase == GamePhase.Unboxing || _phase == GamePhase.Settling; }
        }

        public bool IsPicking
        {
            get { return _picking; }
        }

        public int PicksTarget
        {
            get { return _picksTarget; }
        }

        public int PicksDone
        {
            get { return _picked == null ? 0 : _picked.Count; }
        }

        public bool AwaitingRevealPresentation
        {
            get { return _phase == GamePhase.AccessGranted; }
        }

        /// <summary>
        /// True only while guessing is open; it turns false both during the post-win phases and
        /// after settlement until the next round begins.
        /// </summary>
        public bool RoundActive
        {
            get { return _phase == GamePhase.Decrypting && !_awaitingRoundTransition; }
        }

        /// <summary>
        /// Queued attempts plus the one being animated; DrainGiftBalances subtracts this from
        /// SlotCount to get its capacity.
        /// </summary>
        public int PendingAttemptCount
        {
            get { return _attemptQueue.Count + (_activeAttempt != null ? 1 : 0); }
        }

        /// <summary>
        /// Zero outside the Decrypting phase or once all slots are filled, so it reports only time
        /// spent actually guessing.
        /// </summary>
        public double RoundDecryptElapsedSeconds
        {
            get
            {
                if (_phase != GamePhase.Decrypting || AllSlotsFilled())
                {
                    return 0;
                }

                return Math.Max(0, (DateTime.UtcNow - _roundDecryptStartedUtc).TotalSeconds);
            }
        }

        public RoundInfo CurrentRound
        {
            get { return new RoundInfo(_roundIndex, 0, 0); }
        }

        public int CurrentPassword
        {
            get { return 0; }
        }

        /// <summary>
        /// Builds a fresh snapshot sorted by slots cracked (descending), with ties broken by coins
        /// (descending); callers cannot change the internal dictionary through it.
        /// </summary>
        public IReadOnlyList<ContributionEntry> CurrentContributions
        {
            get
            {
                var list = new List<ContributionEntry>(_contributions.Values);
                list.Sort((a, b) =>
                {
                    int cmp = b.SlotsCracked.CompareTo(a.SlotsCracked);
                    if (cmp != 0)
                    {
                        return cmp;
                    }

                    return b.Coins.CompareTo(a.Coins);
                });
                return list;
            }
        }

        /// <summary>
        /// config, source, passwordGenerator and random are required, while board may be null. The
        /// default reveal selector shares the same Random instance. The handler is subscribed right
        /// away, but ProcessLiveMessage drops messages until Start sets _running.
        /// </summary>
        public DecryptionGameController(
            GameConfig config,
            ILiveMessageSource source,
            BoardGrid board,
            LetterPasswordGenerator passwordGenerator,
            Random random,
            ItemCatalog itemCatalog = null,
            Func<ItemDefinition, bool> itemAvailability = null,
            Func<LimitedItemKind?, BoardGrid> boardFactory = null,
            IRevealTargetSelector revealSelector = null,
            Func<LimitedItemKind, int, bool> limitedItemCanAppear = null,
            GiftDecryptionTable giftTable = null,
            Func<bool> shouldGuaranteeLimitedSpawn = null,
            Action<bool> recordLimitedBoardSpawn = null)
        {
            _config = config ?? throw new ArgumentNullException("config");
            _source = source ?? throw new ArgumentNullException("source");
            _board = board;
            _passwordGenerator = passwordGenerator ?? throw new ArgumentNullException("passwordGenerator");
            _random = random ?? throw new ArgumentNullException("random");
            _itemCatalog = itemCatalog ?? ItemCatalog.Default;
            _revealSelector = revealSelector ?? new RandomHiddenItemSelector(random);
            _boardFactory = boardFactory;
            _limitedItemCanAppear = limitedItemCanAppear;
            _shouldGuaranteeLimitedSpawn = shouldGuaranteeLimitedSpawn;
            _recordLimitedBoardSpawn = recordLimitedBoardSpawn;
            if (giftTable != null)
            {
                GiftTable = giftTable;
            }

            _source.MessageReceived += ProcessLiveMessage;
        }

        /// <summary>
        /// Ignored while stopped. It clears the post-settlement hold before resetting everything
        /// for a new round.
        /// </summary>
        public void BeginNextRound()
        {
            if (!_running)
            {
                return;
            }

            _awaitingRoundTransition = false;
            BeginRound();
        }

        /// <summary>
        /// If a board factory is set, the next BeginRound replaces this board.
        /// </summary>
        public void LoadBoard(BoardGrid board)
        {
            _board = board;
        }

        /// <summary>
        /// Calling it again while running does nothing, so a round already in progress is not
        /// reset.
        /// </summary>
        public void Start()
        {
            if (_running)
            {
                return;
            }

            _running = true;
            BeginRound();
        }

        /// <summary>
        /// The refund must run before the queue is cleared so that queued and in-flight gift
        /// attempts return to their senders' balances. Board and picking state are left untouched.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _awaitingRoundTransition = false;
            _phase = GamePhase.Decrypting;
            RefundPendingGiftAttemptsToBalance();
            _attemptQueue.Clear();
            _activeAttempt = null;
            _isAnimating = false;
        }

        /// <summary>
        /// Returns the password letter whether or not the slot is solved, and '?' for an
        /// out-of-range index.
        /// </summary>
        public char GetSlotLetter(int index)
        {
            if (index < 0 || index >= SlotCount)
            {
                return '?';
            }

            return _password[index];
        }

        public bool IsSlotFilled(int index)
        {
            return index >= 0 && index < SlotCount && _slotFilled[index];
        }

        /// <summary>
        /// Returns a default LiveMessage for an out-of-range or unsolved slot.
        /// </summary>
        public LiveMessage GetSlotSolver(int index)
        {
            if (index < 0 || index >= SlotCount || !_slotFilled[index])
            {
                return default(LiveMessage);
            }

            return _slotSolvers[index];
        }

        /// <summary>
        /// Only runs while Decrypting and when nothing is animating. Queued attempts whose slot has
        /// since been filled are dropped, not refunded, and the loop moves on to the next attempt.
        /// ChatGuessResolved fires for every source, not only chat.
        /// </summary>
        public bool TryStartNextAttempt()
        {
            if (_phase != GamePhase.Decrypting)
            {
                return false;
            }

            if (_isAnimating)
            {
                return false;
            }

            while (_attemptQueue.Count > 0)
            {
                var pending = _attemptQueue.Dequeue();
                int slot = pending.TargetSlot;
                if (slot < 0 || slot >= SlotCount || _slotFilled[slot])
                {
                    continue;
                }

                // Correctness was fixed at enqueue time; this step only carries it into the
                // attempt being shown.
                bool success = pending.IsCorrect && !_slotFilled[slot];
                _activeAttempt = new DecryptAttempt(
                    ++_attemptIdCounter,
                    pending.Sender,
                    pending.Letter,
                    success,
                    slot,
                    pending.Source,
                    pending.GiftName,
                    pending.GiftAttemptsAdded,
                    pending.Compress);
                _isAnimating = true;
                ChatGuessResolved?.Invoke(pending.Sender, pending.Letter, success);
                AttemptStarted?.Invoke(_activeAttempt);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Completes the attempt when either the animation flag or the active attempt is set; with
        /// neither, it does nothing.
        /// </summary>
        public void ForceCompleteActiveAttemptAnimation()
        {
            if (!_isAnimating && _activeAttempt == null)
            {
                return;
            }

            CompleteActiveAttempt();
        }

        /// <summary>
        /// The only place a slot is committed. Several correct attempts may be queued for one slot:
        /// the first to complete fills it, and later ones are dropped by TryStartNextAttempt.
        /// Filling the last slot refunds the remaining gift attempts, empties the queue and opens
        /// the access-granted phase. Otherwise the next attempt starts and the gift balances drain.
        /// </summary>
        public void CompleteActiveAttempt()
        {
            if (_activeAttempt == null)
            {
                return;
            }

            var finished = _activeAttempt;
            _activeAttempt = null;
            _isAnimating = false;
            // Raised before the slot is marked, so handlers still see the slot as unsolved.
            AttemptAnimationComplete?.Invoke(finished);

            if (finished.IsCorrect && _phase == GamePhase.Decrypting)
            {
                int slot = finished.TargetSlot;
                if (slot >= 0 && slot < SlotCount && !_slotFilled[slot])
                {
                    _slotFilled[slot] = true;
                    _slotSolvers[slot] = finished.Sender;
                    RecordContribution(finished.Sender);
                    SlotCracked?.Invoke(slot, finished.Sender);
                }

                if (AllSlotsFilled())
                {
                    RefundPendingGiftAttemptsToBalance();
                    _attemptQueue.Clear();
                    BeginAccessGrantedPhase();
                    return;
                }
            }

            // Chains the queue: each completion starts the next attempt, then refills it from gift
            // balances within the free capacity.
            TryStartNextAttempt();
            if (_phase == GamePhase.Decrypting && !AllSlotsFilled())
            {
                DrainGiftBalances();
            }
        }

        /// <summary>
        /// Ignored outside AccessGranted, so a late or repeated continuation call cannot start
        /// picking twice.
        /// </summary>
        public void NotifyAccessGrantedPresentationComplete()
        {
            if (_phase != GamePhase.AccessGranted)
            {
                return;
            }

            BeginBoardPicking();
        }

        /// <summary>
        /// While picking, this only settles once enough items are picked; otherwise CompletePicking
        /// returns false and the phase stays Unboxing. Without picking, the round settles with the
        /// loot total.
        /// </summary>
        public void NotifyUnboxingPresentationComplete()
        {
            if (_phase != GamePhase.Unboxing)
            {
                return;
            }

            if (_picking)
            {
                CompletePicking();
                return;
            }

            FinishRound();
        }

        public void FinishAutoDecryptPresentation(LiveMessage sender)
        {
        }

        public IReadOnlyList<PlacedItem> GetClickableTargets()
        {
            if (!_picking || _pendingPickTargets == null)
            {
                return Array.Empty<PlacedItem>();
            }

            return _pendingPickTargets;
        }

        /// <summary>
        /// Accepts only unrevealed items that are still in the pending target list. Each pick
        /// removes the item from the list and adds its raw score. With finishWhenComplete false,
        /// the caller must settle later through CompletePicking or
        /// NotifyUnboxingPresentationComplete.
        /// </summary>
        public bool PickItem(PlacedItem item, bool finishWhenComplete = true)
        {
            if (!_picking || item == null || item.IsRevealed)
            {
                return false;
            }

            int index = _pendingPickTargets == null ? -1 : _pendingPickTargets.IndexOf(item);
            if (index < 0)
            {
                return false;
            }

            _pendingPickTargets.RemoveAt(index);
            item.Reveal();
            _picked.Add(item);
            _pickedScore += item.Score;
            ItemPicked?.Invoke(item, _pickWinner);
            PickProgress?.Invoke(_picked.Count, _picksTarget);

            if (finishWhenComplete && _picked.Count >= _picksTarget)
            {
                FinishPicking();
            }

            return true;
        }

        /// <summary>
        /// Returns false, with no state change, until the number of picks reaches the target.
        /// </summary>
        public bool CompletePicking()
        {
            if (!_picking || _picked == null || _picked.Count < _picksTarget)
            {
                return false;
            }

            FinishPicking();
            return true;
        }

        /// <summary>调试用：为当前未解出的槽位随机投入一次必中彩蛋。</summary>
        public void ForceDecryptionSuccess(LiveMessage message)
        {
            // Passing the slot's own password letter makes the enqueue-time comparison true, so
            // this attempt does not rely on the chat bonus roll.
            if (_phase != GamePhase.Decrypting || AllSlotsFilled())
            {
                return;
            }

            int slot = PickRandomUnfilledSlot();
            if (slot < 0)
            {
                return;
            }

            EnqueueAttempt(message, _password[slot], DecryptAttemptSource.Chat, false, null, 0, slot);
        }

        /// <summary>
        /// Drops everything unless running, open for guessing and not yet fully solved. Gifts and
        /// likes have their own handlers, and every other kind is treated as a chat guess.
        /// </summary>
        public void ProcessLiveMessage(LiveMessage message)
        {
            if (!_running || _awaitingRoundTransition || _phase != GamePhase.Decrypting || AllSlotsFilled())
            {
                return;
            }

            if (message.Kind == LiveEventKind.Gift)
            {
                HandleGift(message);
                return;
            }

            if (message.Kind == LiveEventKind.Like)
            {
                HandleLike(message);
                return;
            }

            HandleChat(message);
        }

        private void HandleChat(LiveMessage message)
        {
            // Messages with no recognisable letter are ignored without any event.
            char letter;
            if (!TryParseLetter(message.Content, out letter))
            {
                return;
            }

            EnqueueAttempt(message, letter, DecryptAttemptSource.Chat, false);
        }

        /// <summary>
        /// GiftCount is used as the number of likes, with at least one. Slots are only committed on
        /// completion, so every iteration draws from the same unfilled set. The resolved event
        /// fires only for likes the queue accepted, so likes refused at the depth cap stay silent.
        /// </summary>
        private void HandleLike(LiveMessage message)
        {
            int count = message.GiftCount < 1 ? 1 : message.GiftCount;

            for (int i = 0; i < count; i++)
            {
                int slot = PickRandomUnfilledSlot();
                if (slot < 0)
                {
                    return;
                }

                char letter = PickLetterForAutoAttempt(DecryptAttemptSource.Like, slot);
                bool correct = letter == _password[slot];
                if (EnqueueAttempt(message, letter, DecryptAttemptSource.Like, ShouldCompress(), null, 0, slot, true))
                {
                    AutoDecryptionResolved?.Invoke(message, new int[] { letter }, correct ? 0 : -1);
                }
            }
        }

        /// <summary>
        /// The attempt count is looked up by the raw gift name, and gifts worth zero or fewer
        /// attempts are ignored without a notice. Credited attempts go to the sender's balance
        /// first and are then drained into the queue as capacity allows.
        /// </summary>
        private void HandleGift(LiveMessage message)
        {
            RefreshGiftTableBeforeHandle?.Invoke();
            string resolvedGiftName = GiftTable.ResolveGiftName(message.GiftName);
            int giftAttempts = GiftTable.AttemptsForGift(message.GiftName, message.GiftCount);
            if (giftAttempts <= 0)
            {
                return;
            }

            GiftBoostReceived?.Invoke(new GiftBoostNotice(message, resolvedGiftName, giftAttempts));
            AddGiftBalance(message, giftAttempts, resolvedGiftName);
            DrainGiftBalances();
        }

        /// <summary>
        /// A negative stored balance counts as zero before adding. The sender snapshot is replaced
        /// by the latest message, and the gift name is kept unless a non-empty one arrives.
        /// </summary>
        private void AddGiftBalance(LiveMessage sender, int attempts, string resolvedGiftName)
        {
            if (attempts <= 0)
            {
                return;
            }

            string key = GiftBalanceKey(sender);
            GiftBalance balance;
            if (!_giftBalances.TryGetValue(key, out balance))
            {
                balance = new GiftBalance { Sender = sender, Attempts = 0 };
                _giftBalances[key] = balance;
            }

            balance.Sender = sender;
            balance.Attempts = Math.Max(0, balance.Attempts) + attempts;
            if (!string.IsNullOrEmpty(resolvedGiftName))
            {
                balance.ResolvedGiftName = resolvedGiftName;
            }
        }

        /// <summary>
        /// Moves gift balances into the queue, up to the capacity of free pending attempts, walking
        /// a snapshot of keys so entries can be removed along the way. Keys with no attempts left
        /// are deleted. The whole pass stops as soon as one sender lands a correct attempt;
        /// remaining balances wait for the next drain, which runs after every completed attempt.
        /// </summary>
        private void DrainGiftBalances()
        {
            if (!RoundActive || _drainingGiftBalances || _giftBalances.Count == 0)
            {
                return;
            }

            if (AllSlotsFilled())
            {
                return;
            }

            _drainingGiftBalances = true;
            try
            {
                // Example: 2 queued plus 1 animating gives 6 - 3 = 3 attempts to spread across
                // senders in this pass.
                int capacity = SlotCount - PendingAttemptCount;
                if (capacity <= 0)
                {
                    return;
                }

                foreach (string key in new List<string>(_giftBalances.Keys))
                {
                    if (!RoundActive)
                    {
                        break;
                    }

                    if (AllSlotsFilled())
                    {
                        return;
                    }

                    GiftBalance balance;
                    if (!_giftBalances.TryGetValue(key, out balance) || balance.Attempts <= 0)
                    {
                        _giftBalances.Remove(key);
                        continue;
                    }

                    bool correctForKey = false;
                    // Rechecks round state on every pass because each enqueue can start an attempt
                    // and run event handlers.
                    while (capacity > 0 && balance.Attempts > 0 && RoundActive && !AllSlotsFilled())
                    {
                        bool correct;
                        if (!TryEnqueueOneGiftAttempt(balance.Sender, balance.ResolvedGiftName, out correct))
                        {
                            break;
                        }

                        balance.Attempts--;
                        capacity--;
                        if (correct)
                        {
                            correctForKey = true;
                        }

                        if (balance.Attempts <= 0)
                        {
                            _giftBalances.Remove(key);
                            break;
                        }
                    }

                    // Ends the pass after this sender's correct attempt, so other senders'
                    // balances stay for later drains.
                    if (correctForKey)
                    {
                        return;
                    }
                }
            }
            finally
            {
                _drainingGiftBalances = false;
            }
        }

        /// <summary>
        /// Chooses a random unfilled slot and an auto-resolved letter, then queues the attempt. The
        /// out flag tells the drain loop whether that letter matches the password.
        /// </summary>
        private bool TryEnqueueOneGiftAttempt(LiveMessage sender, string giftName, out bool correct)
        {
            correct = false;
            if (!RoundActive || AllSlotsFilled())
            {
                return false;
            }

            int slot = PickRandomUnfilledSlot();
            if (slot < 0 || slot >= SlotCount || _slotFilled[slot])
            {
                return false;
            }

            char letter = PickLetterForAutoAttempt(DecryptAttemptSource.Gift, slot);
            correct = letter == _password[slot];
            EnqueueAttempt(sender, letter, DecryptAttemptSource.Gift, ShouldCompress(), giftName, 0, slot, true);
            AutoDecryptionResolved?.Invoke(sender, new[] { (int)letter }, correct ? 0 : -1);
            return true;
        }

        /// <summary>
        /// Each gift attempt still in flight or queued credits one attempt back to its sender's
        /// key, under the gift name stored on the attempt.
        /// </summary>
        private void RefundPendingGiftAttemptsToBalance()
        {
            if (_activeAttempt != null && _activeAttempt.Source == DecryptAttemptSource.Gift)
            {
                AddGiftBalance(_activeAttempt.Sender, 1, _activeAttempt.GiftName);
            }

            foreach (var pending in _attemptQueue)
            {
                if (pending.Source == DecryptAttemptSource.Gift)
                {
                    AddGiftBalance(pending.Sender, 1, pending.GiftName);
                }
            }
        }

        /// <summary>
        /// Uses the trimmed UserId when present, otherwise the trimmed user name with a "name:"
        /// prefix so it cannot collide with an id. Senders with neither share one anonymous
        /// balance.
        /// </summary>
        private static string GiftBalanceKey(LiveMessage sender)
        {
            if (!string.IsNullOrWhiteSpace(sender.UserId))
            {
                return sender.UserId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(sender.UserName))
            {
                return "name:" + sender.UserName.Trim();
            }

            return "anonymous";
        }

        /// <summary>
        /// Rolls against the like or gift chance after pacing. On success it returns the slot's
        /// letter, otherwise a different random letter. Example: a gift chance of 0.2 at 65 seconds
        /// becomes 0.2 × 2.5 = 0.5.
        /// </summary>
        private char PickLetterForAutoAttempt(DecryptAttemptSource source, int slot)
        {
            float chance = source == DecryptAttemptSource.Like ? _config.LikeDecryptCorrectChance : _config.GiftDecryptCorrectChance;
            chance = GetEffectiveCorrectChance(chance);
            bool correct = _random.NextDouble() < chance;

            return correct
                ? _password[slot]
                : LetterPasswordGenerator.RandomWrongLetter(_random, _password[slot]);
        }

        /// <summary>
        /// Step multiplier by elapsed guessing time: under 30 s gives 1, 30–60 s gives 1.5, 60–90 s
        /// gives 2.5, and 90 s or more gives 5.5. Outside guessing it stays 1.
        /// </summary>
        private float GetDecryptPacingMultiplier()
        {
            if (_phase != GamePhase.Decrypting || AllSlotsFilled())
            {
                return 1f;
            }

            double elapsed = (DateTime.UtcNow - _roundDecryptStartedUtc).TotalSeconds;
            if (elapsed >= 90d)
            {
                return 5.5f;
            }

            if (elapsed >= 60d)
            {
                return 2.5f;
            }

            if (elapsed >= 30d)
            {
                return 1.5f;
            }

            return 1f;
        }

        /// <summary>
        /// Clamps first, then scales, then caps at 1. Example: base 0.3 at 95 s gives 1.65, so 1;
        /// base 0 becomes 0.01, so 0.055 at 95 s.
        /// </summary>
        private float GetEffectiveCorrectChance(float baseChance)
        {
            float pacing = ClampCorrectChance(baseChance) * GetDecryptPacingMultiplier();
            return pacing > 1f ? 1f : pacing;
        }

        /// <summary>
        /// The floor of 0.01 keeps every configured chance above zero even when the config says 0
        /// or less.
        /// </summary>
        private static float ClampCorrectChance(float value)
        {
            if (value < 0.01f)
            {
                return 0.01f;
            }

            if (value > 1f)
            {
                return 1f;
            }

            return value;
        }

        private bool ShouldCompress()
        {
            return _attemptQueue.Count >= CompressBacklogThreshold;
        }

        /// <summary>
        /// Rejects the attempt (returns false) outside Decrypting, when likes hit the depth cap,
        /// for a non-letter, or when no valid unfilled slot is found. Otherwise it fixes the slot,
        /// letter and correctness, queues the attempt and tries to start it at once.
        /// </summary>
        private bool EnqueueAttempt(
            LiveMessage sender,
            char letter,
            DecryptAttemptSource source,
            bool compress,
            string giftName = null,
            int giftAttemptsAdded = 0,
            int explicitTargetSlot = -1,
            bool letterAlreadyResolved = false)
        {
            if (_phase != GamePhase.Decrypting)
            {
                return false;
            }

            if (source == DecryptAttemptSource.Like && _attemptQueue.Count >= MaxLikeQueueDepth)
            {
                return false;
            }

            // Only ASCII A–Z survives upper-casing; fullwidth letters must already be normalized
            // by TryParseLetter.
            letter = char.ToUpperInvariant(letter);
            if (letter < 'A' || letter > 'Z')
            {
                return false;
            }

            // An explicit slot wins. Otherwise chat targets a slot matching its letter, and other
            // sources target a random unfilled slot.
            int targetSlot = explicitTargetSlot >= 0
                ? explicitTargetSlot
                : (source == DecryptAttemptSource.Chat
                    ? PickTargetSlotForChatLetter(letter)
                    : PickRandomUnfilledSlot());
            if (targetSlot < 0 || targetSlot >= SlotCount || _slotFilled[targetSlot])
            {
                return false;
            }

            // Like and gift attempts get a fresh auto letter unless their caller already rolled
            // one for this slot.
            if (!letterAlreadyResolved && source != DecryptAttemptSource.Chat)
            {
                letter = PickLetterForAutoAttempt(source, targetSlot);
            }

            bool correct = letter == _password[targetSlot];
            // A wrong chat guess can still be marked correct by a bonus roll, while the queued
            // Letter stays the wrong letter. Example: a chat chance of 0.05 at 65 s gives 0.125.
            if (!correct && source == DecryptAttemptSource.Chat)
            {
                float bonusChance = GetEffectiveCorrectChance(_config.ChatDecryptCorrectChance);
                if (_random.NextDouble() < bonusChance)
                {
                    correct = true;
                }
            }

            _attemptQueue.Enqueue(new PendingAttempt
            {
                Sender = sender,
                Letter = letter,
                IsCorrect = correct,
                Source = source,
                GiftName = giftName,
                GiftAttemptsAdded = giftAttemptsAdded,
                Compress = compress,
                TargetSlot = targetSlot
            });
            TryStartNextAttempt();
            return true;
        }

        /// <summary>
        /// Picks uniformly among unfilled slots whose password letter equals the guess. Example:
        /// password ABACDE with slots 0 and 2 open and guess A gives slot 0 or 2. With no match,
        /// any unfilled slot is chosen, and the guess can then only succeed through the bonus roll.
        /// </summary>
        private int PickTargetSlotForChatLetter(char letter)
        {
            int matches = 0;
            for (int i = 0; i < SlotCount; i++)
            {
                if (!_slotFilled[i] && _password[i] == letter)
                {
                    matches++;
                }
            }

            if (matches > 0)
            {
                int pick = _random.Next(matches);
                for (int i = 0; i < SlotCount; i++)
                {
                    if (_slotFilled[i] || _password[i] != letter)
                    {
                        continue;
                    }

                    if (pick == 0)
                    {
                        return i;
                    }

                    pick--;
                }
            }

            return PickRandomUnfilledSlot();
        }

        /// <summary>
        /// Uniform choice among unfilled slots by counting down to the chosen one. Example: slots 1
        /// and 3 filled, remaining is 4, and pick 2 returns slot 4. Returns -1 when all slots are
        /// filled.
        /// </summary>
        private int PickRandomUnfilledSlot()
        {
            int remaining = 0;
            for (int i = 0; i < SlotCount; i++)
            {
                if (!_slotFilled[i])
                {
                    remaining++;
                }
            }

            if (remaining == 0)
            {
                return -1;
            }

            int pick = _random.Next(remaining);
            for (int i = 0; i < SlotCount; i++)
            {
                if (_slotFilled[i])
                {
                    continue;
                }

                if (pick == 0)
                {
                    return i;
                }

                pick--;
            }

            return -1;
        }

        private bool AllSlotsFilled()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (!_slotFilled[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resets password, slots, contributions, queue and picking state. Gift balances are kept
        /// and drained into the new round at the end. The limited item is chosen before the board
        /// is built because the factory receives it.
        /// </summary>
        private void BeginRound()
        {
            _roundIndex++;
            _password = _passwordGenerator.Next(_config.DecryptionEasyMode, _config.EasyPasswordLetterPool);
            Array.Clear(_slotFilled, 0, _slotFilled.Length);
            Array.Clear(_slotSolvers, 0, _slotSolvers.Length);
            _contributions.Clear();
            _attemptQueue.Clear();
            _activeAttempt = null;
            _isAnimating = false;
            _phase = GamePhase.Decrypting;
            _pendingLoot = default(UnboxLootGenerator.UnboxResult);
            _revealedLootCount = 0;
            _picking = false;
            _pendingPickTargets = null;
            _picked = null;
            _pickWinner = default(LiveMessage);
            _forcedLimitedThisRound = ChooseForcedLimitedItem();
            if (_boardFactory != null)
            {
                _board = _boardFactory(_forcedLimitedThisRound);
                // Keeps the forced kind only if the newly built board really holds such an item,
                // and reports that result.
                bool forcedLimitedOnBoard = _forcedLimitedThisRound.HasValue && FindLimitedPlacedItem(_forcedLimitedThisRound.Value) != null;
                if (!forcedLimitedOnBoard)
                {
                    _forcedLimitedThisRound = null;
                }

                _recordLimitedBoardSpawn?.Invoke(forcedLimitedOnBoard);
            }
            else
            {
                _board?.ResetReveals();
                _recordLimitedBoardSpawn?.Invoke(false);
            }
            // Restarting the clock resets the pacing multiplier to 1 for the new round.
            _roundDecryptStartedUtc = DateTime.UtcNow;
            RoundStarted?.Invoke(CurrentRound);
            PasswordGenerated?.Invoke(_password);
            DrainGiftBalances();
        }

        /// <summary>
        /// The guaranteed path bypasses both the configured chances and the availability callback.
        /// </summary>
        private LimitedItemKind? ChooseForcedLimitedItem()
        {
            if (_shouldGuaranteeLimitedSpawn != null && _shouldGuaranteeLimitedSpawn())
            {
                return RollGuaranteedLimitedItem();
            }

            return RollForcedLimitedItem();
        }

        private LimitedItemKind? RollGuaranteedLimitedItem()
        {
            return _random.NextDouble() < 0.5
                ? LimitedItemKind.HeartOfAfrica
                : LimitedItemKind.OceanTear;
        }

        /// <summary>
        /// Both chances are clamped to 0–1 and share one roll. Example: with 0.1 and 0.05, a roll
        /// under 0.1 gives HeartOfAfrica, under 0.15 gives OceanTear, and anything else gives none.
        /// When the sum exceeds 1, OceanTear only gets what lies above the first chance.
        /// </summary>
        private LimitedItemKind? RollForcedLimitedItem()
        {
            float hoaChance = _config.LimitedHeartOfAfricaRoundChance;
            if (hoaChance < 0f)
            {
                hoaChance = 0f;
            }
            else if (hoaChance > 1f)
            {
                hoaChance = 1f;
            }

            float otChance = _config.LimitedOceanTearRoundChance;
            if (otChance < 0f)
            {
                otChance = 0f;
            }
            else if (otChance > 1f)
            {
                otChance = 1f;
            }

            double roll = _random.NextDouble();
            LimitedItemKind? pick = null;
            if (roll < hoaChance)
            {
                pick = LimitedItemKind.HeartOfAfrica;
            }
            else if (roll < hoaChance + otChance)
            {
                pick = LimitedItemKind.OceanTear;
            }

            return ResolveAvailableForcedLimited(pick);
        }

        /// <summary>
        /// If the rolled kind may not appear this round, the other kind is tried; if neither may
        /// appear, no item is forced. A null callback allows the rolled kind directly.
        /// </summary>
        private LimitedItemKind? ResolveAvailableForcedLimited(LimitedItemKind? primary)
        {
            if (!primary.HasValue)
            {
                return null;
            }

            if (_limitedItemCanAppear == null || _limitedItemCanAppear(primary.Value, _roundIndex))
            {
                return primary;
            }

            LimitedItemKind other = primary.Value == LimitedItemKind.HeartOfAfrica
                ? LimitedItemKind.OceanTear
                : LimitedItemKind.HeartOfAfrica;
            return _limitedItemCanAppear(other, _roundIndex) ? other : (LimitedItemKind?)null;
        }

        /// <summary>
        /// The phase is set before the event so handlers, and the continuation's guard, see
        /// AccessGranted.
        /// </summary>
        private void BeginAccessGrantedPhase()
        {
            _phase = GamePhase.AccessGranted;
            if (AllSlotsDecrypted == null)
            {
                NotifyAccessGrantedPresentationComplete();
                return;
            }

            AllSlotsDecrypted(NotifyAccessGrantedPresentationComplete);
        }

        /// <summary>
        /// Chooses the winner and the targets, then raises DecryptionSucceeded with slot 0 and no
        /// continuation. With no targets, the round settles at once with value 0. Otherwise the
        /// picks required equal the number of targets.
        /// </summary>
        private void BeginBoardPicking()
        {
            _pickWinner = PickRoundWinner();
            PreparePickTargets();
            DecryptionSucceeded?.Invoke(0, _pickWinner, null);

            int targetCount = _pendingPickTargets == null ? 0 : _pendingPickTargets.Count;
            if (targetCount <= 0)
            {
                FinishRoundFromBoard(0);
                return;
            }

            _phase = GamePhase.Unboxing;
            _picksTarget = targetCount;
            _picked = new List<PlacedItem>(targetCount);
            _pickedScore = 0;
            _picking = true;
            PickingStarted?.Invoke(_picksTarget);
        }

        /// <summary>
        /// Asks for RevealsPerWin targets, reduced to the board's available count; the selector may
        /// still return fewer.
        /// </summary>
        private void PreparePickTargets()
        {
            int want = _config.RevealsPerWin;
            if (_board != null && _board.AvailableItemCount < want)
            {
                want = _board.AvailableItemCount;
            }

            var targets = _revealSelector.SelectTargets(_board, _pickWinner, want);
            _pendingPickTargets = targets == null ? new List<PlacedItem>() : new List<PlacedItem>(targets);
            EnsureForcedLimitedInPickTargets(want);
        }

        /// <summary>
        /// Makes sure the forced limited item is a target. When the list is already full it
        /// replaces the last target, otherwise it is appended, so the count never exceeds want.
        /// </summary>
        private void EnsureForcedLimitedInPickTargets(int want)
        {
            if (!_forcedLimitedThisRound.HasValue || _board == null || _pendingPickTargets == null || want <= 0)
            {
                return;
            }

            PlacedItem forced = FindLimitedPlacedItem(_forcedLimitedThisRound.Value);
            if (forced == null || _pendingPickTargets.Contains(forced))
            {
                return;
            }

            if (_pendingPickTargets.Count >= want)
            {
                _pendingPickTargets[_pendingPickTargets.Count - 1] = forced;
            }
            else
            {
                _pendingPickTargets.Add(forced);
            }
        }

        /// <summary>
        /// Returns the first limited item of that kind on the board, or null.
        /// </summary>
        private PlacedItem FindLimitedPlacedItem(LimitedItemKind kind)
        {
            if (_board == null)
            {
                return null;
            }

            foreach (PlacedItem item in _board.Items)
            {
                if (item.IsLimitedItem && item.LimitedKind == kind)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the contributor with the most slots. Only a strictly greater count replaces the
        /// leader, so ties keep whichever entry the dictionary yielded first. With no contributors,
        /// it falls back to the solver of the highest-index filled slot and then to a placeholder
        /// with id "?".
        /// </summary>
        private LiveMessage PickRoundWinner()
        {
            LiveMessage winner = default(LiveMessage);
            int topSlots = 0;
            foreach (var entry in _contributions)
            {
                if (entry.Value.SlotsCracked > topSlots)
                {
                    topSlots = entry.Value.SlotsCracked;
                    winner = new LiveMessage(entry.Key, entry.Value.UserName, _password, LiveEventKind.Chat, null, 0);
                }
            }

            if (!string.IsNullOrEmpty(winner.UserId))
            {
                return winner;
            }

            for (int i = SlotCount - 1; i >= 0; i--)
            {
                if (_slotFilled[i])
                {
                    return _slotSolvers[i];
                }
            }

            return new LiveMessage("?", "匿名观众", _password, LiveEventKind.Chat, null, 0);
        }

        /// <summary>
        /// Settlement uses the score scaled by ItemValueMultiplier, while RevealInfo reports the
        /// raw picked score.
        /// </summary>
        private void FinishPicking()
        {
            _picking = false;
            _pendingPickTargets = null;
            int roundTotal = ScaleItemScore(_pickedScore);
            var revealInfo = new RevealInfo(
                _picked,
                _pickedScore,
                _pickWinner,
                0,
                CurrentRound);
            ItemRevealed?.Invoke(revealInfo);
            FinishRoundFromBoard(roundTotal);
        }

        /// <summary>
        /// Settling lasts only while RoundSettled handlers run. The phase then returns to
        /// Decrypting with the transition hold set, so RoundActive stays false until
        /// BeginNextRound.
        /// </summary>
        private void FinishRoundFromBoard(int totalValue)
        {
            _phase = GamePhase.Settling;
            List<ContributionEntry> contributions = BuildSettlementContributions(totalValue);
            var settlement = new SettlementInfo(_password, totalValue, TierForValue(totalValue), contributions, CurrentRound);
            RoundSettled?.Invoke(settlement);
            _phase = GamePhase.Decrypting;
            _awaitingRoundTransition = true;
            RoundEnded?.Invoke(CurrentRound);
        }

        /// <summary>
        /// Thresholds on the settled value: 500000 or more is Ultimate, 200000 or more is Rich,
        /// 80000 or more is Rare, and anything lower is Normal. Example: 150000 gives Rare.
        /// </summary>
        private static UnboxLootGenerator.RoundTier TierForValue(int totalValue)
        {
            if (totalValue >= 500000)
            {
                return UnboxLootGenerator.RoundTier.Ultimate;
            }

            if (totalValue >= 200000)
            {
                return UnboxLootGenerator.RoundTier.Rich;
            }

            if (totalValue >= 80000)
            {
                return UnboxLootGenerator.RoundTier.Rare;
            }

            return UnboxLootGenerator.RoundTier.Normal;
        }

        /// <summary>
        /// A negative multiplier counts as 0, and halves round away from zero. Example: 1235 × 1.5
        /// = 1852.5, which becomes 1853.
        /// </summary>
        private int ScaleItemScore(int score)
        {
            return (int)Math.Round(score * Math.Max(0f, _config.ItemValueMultiplier), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Generates eight loot items and announces them, using the loot count as the pick target.
        /// </summary>
        private void BeginUnboxing()
        {
            _phase = GamePhase.Unboxing;
            _pendingLoot = UnboxLootGenerator.Generate(_random, _itemCatalog, 8);
            _revealedLootCount = 0;
            UnboxingStarted?.Invoke(new UnboxInfo(_pendingLoot, CurrentRound));
            PickingStarted?.Invoke(_pendingLoot.Items.Count);
        }

        /// <summary>
        /// Reveals loot in order and recomputes the running value by summing the revealed prefix.
        /// Example: values 100, 50, 30 give 150 after the second reveal. Returns false outside
        /// Unboxing or once all items are revealed.
        /// </summary>
        public bool TryRevealNextLootItem()
        {
            if (_phase != GamePhase.Unboxing || _pendingLoot.Items == null)
            {
                return false;
            }

            if (_revealedLootCount >= _pendingLoot.Items.Count)
            {
                return false;
            }

            UnboxLootGenerator.LootItem item = _pendingLoot.Items[_revealedLootCount];
            _revealedLootCount++;
            int revealedValue = 0;
            for (int i = 0; i < _revealedLootCount; i++)
            {
                revealedValue += _pendingLoot.Items[i].Value;
            }

            UnboxItemRevealed?.Invoke(item, revealedValue, _pendingLoot.TotalValue);
            PickProgress?.Invoke(_revealedLootCount, _pendingLoot.Items.Count);
            return true;
        }

        public bool IsLootFullyRevealed
        {
            get { return _pendingLoot.Items != null && _revealedLootCount >= _pendingLoot.Items.Count; }
        }

        private void FinishRound()
        {
            FinishRoundFromBoard(_pendingLoot.TotalValue);
        }

        /// <summary>
        /// Each share is total × slots / 6 in long arithmetic, truncated. Example: 100000 with 2
        /// slots gives 33333. Slot solvers missing from the contribution table are added under the
        /// name "?". The list is sorted by slots and then coins, both descending.
        /// </summary>
        private List<ContributionEntry> BuildSettlementContributions(int totalValue)
        {
            var list = new List<ContributionEntry>();
            foreach (var pair in _contributions)
            {
                long coins = (long)totalValue * pair.Value.SlotsCracked / SlotCount;
                list.Add(new ContributionEntry(pair.Key, pair.Value.UserName, pair.Value.SlotsCracked, coins));
            }

            foreach (var pair in EnumerateSlotSolverTotals())
            {
                if (_contributions.ContainsKey(pair.Key))
                {
                    continue;
                }

                long coins = (long)totalValue * pair.Value / SlotCount;
                list.Add(new ContributionEntry(pair.Key, "?", pair.Value, coins));
            }

            list.Sort((a, b) =>
            {
                int cmp = b.SlotsCracked.CompareTo(a.SlotsCracked);
                if (cmp != 0)
                {
                    return cmp;
                }

                return b.Coins.CompareTo(a.Coins);
            });
            return list;
        }

        /// <summary>
        /// Counts filled slots per solver UserId with ordinal comparison, skipping solvers whose id
        /// is empty.
        /// </summary>
        private IEnumerable<KeyValuePair<string, int>> EnumerateSlotSolverTotals()
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < SlotCount; i++)
            {
                if (!_slotFilled[i] || string.IsNullOrEmpty(_slotSolvers[i].UserId))
                {
                    continue;
                }

                string userId = _slotSolvers[i].UserId;
                int n;
                counts.TryGetValue(userId, out n);
                counts[userId] = n + 1;
            }

            foreach (var pair in counts)
            {
                yield return pair;
            }
        }

        /// <summary>
        /// Solvers without a UserId are not recorded. The stored name follows the latest non-empty
        /// name, and coins are left for settlement to compute.
        /// </summary>
        private void RecordContribution(LiveMessage solver)
        {
            if (string.IsNullOrEmpty(solver.UserId))
            {
                return;
            }

            ContributionEntry entry;
            if (!_contributions.TryGetValue(solver.UserId, out entry))
            {
                entry = new ContributionEntry(solver.UserId, solver.UserName, 0, 0);
                _contributions[solver.UserId] = entry;
            }

            if (!string.IsNullOrEmpty(solver.UserName))
            {
                entry.UserName = solver.UserName;
            }

            entry.SlotsCracked++;
        }

        /// <summary>
        /// A lone character is tried first. Otherwise the first ASCII or fullwidth Latin letter
        /// anywhere in the text wins. Examples: "#b!" gives B, and "ab" gives A.
        /// </summary>
        private static bool TryParseLetter(string content, out char letter)
        {
            letter = '\0';
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            string trimmed = content.Trim();
            if (trimmed.Length == 1)
            {
                char normalized = NormalizeGuessLetter(trimmed[0]);
                if (normalized != '\0')
                {
                    letter = normalized;
                    return true;
                }
            }

            MatchCollection matches = Regex.Matches(trimmed, "[A-Za-z\\uFF21-\\uFF3A\\uFF41-\\uFF5A]");
            foreach (Match match in matches)
            {
                if (match.Value.Length == 1)
                {
                    char normalized = NormalizeGuessLetter(match.Value[0]);
                    if (normalized != '\0')
                    {
                        letter = normalized;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lower-case ASCII is upper-cased, fullwidth upper and lower letters are shifted onto A–Z
        /// by their offset (U+FF23 becomes C), and anything else returns '\0'.
        /// </summary>
        private static char NormalizeGuessLetter(char c)
        {
            if (c >= 'a' && c <= 'z')
            {
                return char.ToUpperInvariant(c);
            }

            if (c >= 'A' && c <= 'Z')
            {
                return c;
            }

            if (c >= '\uFF21' && c <= '\uFF3A')
            {
                return (char)('A' + (c - '\uFF21'));
            }

            if (c >= '\uFF41' && c <= '\uFF5A')
            {
                return (char)('A' + (c - '\uFF41'));
            }

            return '\0';
        }

        /// <summary>
        /// A second call does nothing. Stop runs first so pending gift attempts are refunded, and
        /// then the message handler is unsubscribed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Stop();
            _source.MessageReceived -= ProcessLiveMessage;
        }

        /// <summary>
        /// Value type, so each queued entry is its own copy of the fields set at enqueue time.
        /// </summary>
        private struct PendingAttempt
        {
            public LiveMessage Sender;
            public char Letter;
            public bool IsCorrect;
            public DecryptAttemptSource Source;
            public string GiftName;
            public int GiftAttemptsAdded;
            public bool Compress;
            public int TargetSlot;
        }

        /// <summary>
        /// Reference type, so the drain loop's decrements on a fetched balance change the entry
        /// stored in the dictionary.
        /// </summary>
        private sealed class GiftBalance
        {
            public LiveMessage Sender;
            public int Attempts;
            public string ResolvedGiftName;
        }
    }
}

/*
 * Builds and runs one game session when the scene starts. Settings are loaded first, and one
 * seeded random generator is shared by the board factory, password generator, reveal selector and
 * controller. The controller is wired to a cooldown store, the leaderboard and the inspection
 * video, and each scene view is found or created and then bound to it. Commands from the control
 * port are routed through a registered handler, which gates them by developer mode and round
 * phase. Update polls the settings file's write time every half second and reapplies probabilities
 * and the gift table when it changes.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using DecipheringMaster.Game;
using DecipheringMaster.Decryption;
using DecipheringMaster.Board;
using DecipheringMaster.Items;
using DecipheringMaster.Leaderboards;
using DecipheringMaster.Messaging;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 运行入口:读取 settings.json,组装棋盘、直播源、解密控制器、排行榜与各界面组件。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameInstaller : MonoBehaviour
    {
        /// <summary>
        /// VideoKeyFor returns these keys for the two limited kinds, and the key travels inside
        /// LimitedItemInspectionRequest.
        /// </summary>
        public const string OceanTearInspectionVideoKey = "inspection/ocean_tear";
        public const string HeartOfAfricaInspectionVideoKey = "inspection/heart_of_africa";

        // ---------------- 运行时 ----------------

        [Header("解密模式(运行时由 settings.json 覆盖)")]
        [SerializeField]
        private RevealMode _revealMode;
        /// <summary>
        /// Start overwrites this and _revealMode from GameSettings before CreateRevealSelector
        /// reads them, so inspector values here do not reach the selector.
        /// </summary>
        [SerializeField] private int _sequentialWindow = 5;
        [Tooltip("0 = 用运行时时间做随机种子;非 0 = 固定种子,便于复现")]
        [SerializeField] private int _randomSeed = 0;

        /// <summary>
        /// The live settings reloads write into this instance; Start builds it once from
        /// GameSettings.
        /// </summary>
        private GameConfig _config;
        private BoardGrid _board;
        private TcpLiveMessageSource _tcpSource;
        private ThrottledLikeSource _likeThrottle;
        private DecryptionGameController _controller;
        private Leaderboard _leaderboard;
        private ILeaderboardStore _leaderboardStore;
        private PlayerPrefsLimitedItemCooldownStore _limitedItemCooldownStore;
        private LimitedItemInspectionVideoView _inspectionVideoView;
        /// <summary>
        /// Set when a time-limited item is picked and consumed at round end; only one is held, so a
        /// second limited pick in the same round replaces the first.
        /// </summary>
        private LimitedItemInspectionRequest? _pendingLimitedInspection;
        /// <summary>
        /// Counts down in unscaled seconds; it starts at zero, so the first Update already checks
        /// the file.
        /// </summary>
        private float _settingsPollTimer;
        /// <summary>
        /// The last settings-file write time already applied; MinValue means none, so any existing
        /// file counts as newer.
        /// </summary>
        private DateTime _settingsFileWriteUtc = DateTime.MinValue;

        /// <summary>
        /// These return null until Start has run.
        /// </summary>
        public DecryptionGameController Controller{ get { return _controller; } }
        public BoardGrid Board{ get { return _board; } }
        public TcpLiveMessageSource Source{ get { return _tcpSource; } }
        public Leaderboard Leaderboard{ get { return _leaderboard; } }

        /// <summary>
        /// Raised only through RequestLimitedItemInspection.
        /// </summary>
        public event Action<LimitedItemInspectionRequest> LimitedItemInspectionRequested;

        // ---------------- 生命周期 ----------------

        private void Start()
        {
            // 密码猜谜界面独立于 GameInstaller,不受影响。
            var ui = FindFirstObjectByType<PasswordGuessView>();
            // The same component is looked up and disabled again further down, before the audio
            // player is bound.
            if (ui != null) ui.enabled = false;

            // Reload must come before any GameSettings property is read, including those in the
            // log line below.
            GameSettings.Reload();
            Debug.Log("[Deciphering] 读取设置 <- " + GameSettings.FilePath + "  " +
                "棋盘=" + GameSettings.BoardSize + " 物品数=" + GameSettings.ItemCount +
                " 模式=" + GameSettings.RevealMode + " " +
                "顺序窗=" + GameSettings.SequentialWindow + " 窗口档=" + GameSettings.WindowSizePreset + " " +
                "弹幕端口=" + GameSettings.ListenPort + " 控制端口=" + GameSettings.ControlPort);

            _revealMode = GameSettings.RevealMode;
            _sequentialWindow = GameSettings.SequentialWindow;
            _config = new GameConfig
            {
                BoardWidth = GameSettings.BoardSize,
                BoardHeight = GameSettings.BoardSize,
                ItemCount = GameSettings.ItemCount,
                MinItemScore = GameSettings.MinItemScore,
                RarityWeights = GameSettings.CreateItemRarityWeights(),
                ItemValueMultiplier = GameSettings.ItemValueMultiplier,
                GiftDecryptCorrectChance = GameSettings.GiftDecryptCorrectChance,
                LikeDecryptCorrectChance = GameSettings.LikeDecryptCorrectChance,
                ChatDecryptCorrectChance = GameSettings.ChatDecryptCorrectChance,
                DecryptAnimationSpeedMultiplier = GameSettings.DecryptAnimationSpeedMultiplier,
                DecryptionEasyMode = GameSettings.DecryptionEasyMode,
            };

            // Zero picks a time-based seed; any other value, for example 42, reproduces the same
            // boards, passwords and reveal order on every run because the single generator feeds
            // all of them.
            var seed = _randomSeed != 0 ? _randomSeed : Environment.TickCount;
            var random = new System.Random(seed);
            // Created before the closures below because they capture it.
            _limitedItemCooldownStore = new PlayerPrefsLimitedItemCooldownStore();

            // —— 类型池(BoardGrid 需要它来放置 PlacedItem)——
            var catalog = ItemCatalog.Default;

            // 限定类型冷却：开启开发者模式时绕过冷却，便于自由测试各限定的检视动画。
            Func<ItemDefinition, bool> itemAvailability = def =>
            {
                // Developer mode bypasses the cooldown only for time-limited definitions; ordinary
                // definitions and a null definition still go through CanAppear.
                if (def != null && def.IsTimeLimited && GameSettings.DeveloperMode) return true;
                // The first board is built before _controller is assigned, so that build checks
                // availability as round 1.
                var round = _controller != null ? _controller.CurrentRound.RoundIndex : 1;
                return _limitedItemCooldownStore.CanAppear(def, round);
            };
            // Unlike the per-definition check, developer mode here allows every kind.
            Func<LimitedItemKind, int, bool> kindAvailability = (kind, round) =>
                GameSettings.DeveloperMode || _limitedItemCooldownStore.CanAppearKind(kind, round);
            // A fresh BoardFactory is made on each call, sharing the catalog and random. Board
            // size and item count are read from _config at call time. A null argument forces no
            // limited kind. The controller receives this closure as boardFactory for later boards.
            Func<LimitedItemKind?, BoardGrid> createBoard = forcedLimited => new BoardFactory(catalog, random).Create(
                _config.BoardWidth,
                _config.BoardHeight,
                _config.ItemCount,
                _config.MinItemScore,
                _config.RarityWeights,
                itemAvailability,
                forcedLimited);

            // 先按当前设置建一个初始棋盘。
            _board = createBoard(null);

            // —— 直播源:由 ClientLiveBootstrap 提供 ——
            ILiveMessageSource source = ClientLiveBootstrap.EnsureMessageSource();
            // If no bootstrap instance exists, both fields stay null and Source returns null.
            _tcpSource = ClientLiveBootstrap.Instance?.TcpSource;
            _likeThrottle = ClientLiveBootstrap.Instance?.LikeThrottle;
            AvatarTextureProvider.LogSearchPathsOnce();

            // —— 礼物表:从 settings.json 读取 ——
            var giftTable = BuildGiftTableFromSettings();

            // —— 纯逻辑控制器 ——
            _controller = new DecryptionGameController(
                _config,
                source,
                _board,
                new LetterPasswordGenerator(random),
                random,
                itemCatalog: catalog,
                giftTable: giftTable,
                revealSelector: CreateRevealSelector(random),
                limitedItemCanAppear: kindAvailability,
                boardFactory: createBoard,
                shouldGuaranteeLimitedSpawn: () => _limitedItemCooldownStore.ShouldForcePitySpawn(),
                recordLimitedBoardSpawn: spawned =>
                    _limitedItemCooldownStore.RecordLimitedBoardSpawn(spawned));
            // 抽奖前重新读取设置文件,确保礼物次数与概率和 settings.json 一致。
            _controller.RefreshGiftTableBeforeHandle = ForceRefreshGiftTableBeforeGift;
            // Reloads settings again and replaces the gift table passed to the constructor, then
            // logs a summary of gifts and chances.
            ApplyGiftAndDecryptSettings(logSummary: true);
            // These two handlers queue the limited-item inspection and decide when the next round
            // begins.
            _controller.ItemPicked += OnLimitedItemPicked;
            _controller.RoundEnded += OnRoundEnded;

            // —— 排行榜(历史记录持久保存在 PlayerPrefs 中,每局结算后自动刷新) ——
            _leaderboardStore = new PlayerPrefsLeaderboardStore("deciphering_leaderboard_v1");
            // Starts from the saved history; OnRoundSettled adds to it and saves a snapshot after
            // each round.
            _leaderboard = new Leaderboard();
            _leaderboard.LoadFrom(_leaderboardStore.Load());
            _controller.RoundSettled += OnRoundSettled;

            // —— Unity 界面层:把场景中的组件绑定到控制器 ——
            var boardView = FindFirstObjectByType<BoardView>();
            // Optional views are bound only when present, while the required ones below are
            // created if missing.
            if (boardView != null) boardView.Bind(_controller, _board);

            var guessInput = FindFirstObjectByType<PasswordGuessView>();
            if (guessInput != null) guessInput.enabled = false; // 解密模式下不需要手动猜密码

            // Created on demand because it is bound unconditionally and also handed to the audio
            // player.
            var decryptUi = FindFirstObjectByType<DecipheringMaster.View.Decryption.DecryptionDynamicUIView>();
            if (decryptUi == null)
            {
                var go = new GameObject("DecryptionDynamicUIView");
                decryptUi = go.AddComponent<DecipheringMaster.View.Decryption.DecryptionDynamicUIView>();
            }
            var fullscreenBackground = FindFirstObjectByType<FullscreenBackgroundView>();
            if (fullscreenBackground != null) fullscreenBackground.Bind(_controller);
            decryptUi.Bind(_controller);
            // The controller waits for the success video view to start the auto reveal sequence.
            _controller.DeferAutoDecryptPresentation = true; // auto 序列由 DecryptionSuccessVideoView 播放视频后开始

            // 拆箱 UI 已废弃(挂上时直接关掉)
            var unboxing = FindFirstObjectByType<UnboxingView>();
            if (unboxing != null) unboxing.enabled = false;

            var audioPlayer = FindFirstObjectByType<GameAudioPlayer>();
            if (audioPlayer == null)
            {
                audioPlayer = new GameObject("GameAudioPlayer").AddComponent<GameAudioPlayer>();
            }
            // guessInput may be null here when the scene has no such component.
            audioPlayer.Bind(_controller, guessInput, decryptUi);

            var leaderboardView = FindFirstObjectByType<LeaderboardView>();
            if (leaderboardView == null)
            {
                leaderboardView = new GameObject("LeaderboardView").AddComponent<LeaderboardView>();
            }

            leaderboardView.enabled = true;
            leaderboardView.Bind(_controller, _leaderboard);

            // ChatGuess（多轮猜词）结果反馈
            var chatGuessResultView = FindFirstObjectByType<ChatGuessResultView>();
            if (chatGuessResultView == null)
            {
                chatGuessResultView = new GameObject("ChatGuessResultView").AddComponent<ChatGuessResultView>();
            }
            chatGuessResultView.Bind(_controller);

            // 右侧「破译成功随机播报」流水线不用,播报只走破译成功视频那条线
            foreach (var feed in FindObjectsByType<AutoDecryptFeedView>(FindObjectsSortMode.None))
                feed.enabled = false;
            // 左上角弹幕连接面板:游戏画面中不显示
            foreach (var status in FindObjectsByType<DanmakuConnectionStatusView>(FindObjectsSortMode.None))
                status.enabled = false;

            var decryptionVideo = FindFirstObjectByType<DecryptionSuccessVideoView>();
            if (decryptionVideo == null)
            {
                decryptionVideo = new GameObject("DecryptionSuccessVideoView").AddComponent<DecryptionSuccessVideoView>();
            }
            decryptionVideo.Bind(_controller);

            var inspectionVideo = FindFirstObjectByType<LimitedItemInspectionVideoView>();
            if (inspectionVideo == null)
            {
                inspectionVideo = new GameObject("LimitedItemInspectionVideoView").AddComponent<LimitedItemInspectionVideoView>();
            }
            // Kept in a field so OnRoundEnded can play the pending inspection and continue
            // afterwards.
            inspectionVideo.Bind(this);
            _inspectionVideoView = inspectionVideo;

            // 界面布局调试。
            if (LayoutAuthoring.Current == null && FindFirstObjectByType<LayoutAuthoring>() == null)
            {
                new GameObject("LayoutAuthoring").AddComponent<LayoutAuthoring>();
            }

            var layoutEditor = FindFirstObjectByType<LayoutEditController>();
            if (layoutEditor == null)
            {
                layoutEditor = new GameObject("LayoutEditController").AddComponent<LayoutEditController>();
            }
            layoutEditor.enabled = true;

            // Cleared in OnDestroy so later commands do not reach a destroyed installer.
            ControlCommandDispatcher.Handler = OnControlCommand;
            Debug.Log("[Deciphering] 控制命令处理器已注册（端口 " + GameSettings.ControlPort + "）。");

            // 启动:开局直接进破译界面(生成随机密码机器,等待弹幕)。
            _controller.Start();
            // Recording the current write time here stops the first poll from reapplying settings
            // that were just loaded.
            CaptureSettingsFileTimestamp();
        }

        /// <summary>
        /// Reloads settings and copies six values into _config. With no controller yet, it stops
        /// after that. Otherwise it rebuilds the gift table and, when logSummary is set, logs
        /// enabled gifts, the three chances and a sample lookup.
        /// </summary>
        private void ApplyGiftAndDecryptSettings(bool logSummary)
        {
            GameSettings.Reload();
            if (_config != null)
            {
                _config.GiftDecryptCorrectChance = GameSettings.GiftDecryptCorrectChance;
                _config.LikeDecryptCorrectChance = GameSettings.LikeDecryptCorrectChance;
                _config.ChatDecryptCorrectChance = GameSettings.ChatDecryptCorrectChance;
                _config.DecryptAnimationSpeedMultiplier = GameSettings.DecryptAnimationSpeedMultiplier;
                _config.DecryptionEasyMode = GameSettings.DecryptionEasyMode;
                _config.ItemValueMultiplier = GameSettings.ItemValueMultiplier;
            }

            if (_controller == null)
            {
                return;
            }

            _controller.GiftTable = BuildGiftTableFromSettings();
            if (!logSummary)
            {
                return;
            }

            // The summary lists enabled rules taken straight from settings, not entries read back
            // from the built table.
            var gifts = GameSettings.CreateEnabledGiftRules();
            var names = new StringBuilder(128);
            for (var i = 0; i < gifts.Count; i++)
            {
                if (i > 0)
                {
                    names.Append(", ");
                }

                names.Append(gifts[i].Name).Append('=').Append(gifts[i].Attempts);
            }

            // A sample lookup of one of this gift, to show in the log what the built table
            // returns.
            var heart1 = _controller.GiftTable.AttemptsForGift("小心心", 1);
            Debug.Log(
                "[Deciphering] 礼物表已加载(" + gifts.Count + "): " + names +
                "  |  送礼=" + GameSettings.GiftDecryptCorrectChance.ToString("P0") +
                " 点赞=" + GameSettings.LikeDecryptCorrectChance.ToString("P0") +
                " 弹幕=" + GameSettings.ChatDecryptCorrectChance.ToString("P0") +
                "  |  小心心×1=" + heart1 + "次");
        }

        /// <summary>
        /// Every gift table is built through this method, so DanmakuIntegrationBootstrap.Prepare
        /// sees it before the controller does.
        /// </summary>
        private GiftDecryptionTable BuildGiftTableFromSettings()
        {
            var table = GameSettings.CreateGiftDecryptionTable();
            DanmakuIntegrationBootstrap.Prepare(table);
            return table;
        }

        /// <summary>设置文件有变化时重新读取设置与礼物表。</summary>
        private void RefreshGiftTableFromSettings()
        {
            // Goes through the timestamp check, so it does nothing while the file is unchanged.
            TryReloadSettingsIfChanged();
        }

        /// <summary>
        /// Runs before each gift is handled and reloads unconditionally. It copies four values,
        /// leaving DecryptionEasyMode and ItemValueMultiplier as they were, writes no log and
        /// leaves _settingsFileWriteUtc unchanged.
        /// </summary>
        private void ForceRefreshGiftTableBeforeGift()
        {
            GameSettings.Reload();
            if (_config != null)
            {
                _config.GiftDecryptCorrectChance = GameSettings.GiftDecryptCorrectChance;
                _config.LikeDecryptCorrectChance = GameSettings.LikeDecryptCorrectChance;
                _config.ChatDecryptCorrectChance = GameSettings.ChatDecryptCorrectChance;
                _config.DecryptAnimationSpeedMultiplier = GameSettings.DecryptAnimationSpeedMultiplier;
            }

            if (_controller != null)
            {
                _controller.GiftTable = BuildGiftTableFromSettings();
            }
        }

        private void CaptureSettingsFileTimestamp()
        {
            var path = GameSettings.FilePath;
            // A missing file stores MinValue, so a file created later is picked up on the next
            // poll.
            _settingsFileWriteUtc = File.Exists(path)
                ? File.GetLastWriteTimeUtc(path)
                : DateTime.MinValue;
        }

        /// <summary>
        /// Applies settings only when the file exists and its write time is strictly later than the
        /// stored one. For example, if the stored time is T and the file is saved at T+5 s, the
        /// settings are applied and T+5 s is stored. A later check then finds nothing new.
        /// </summary>
        private void TryReloadSettingsIfChanged()
        {
            var path = GameSettings.FilePath;
            if (!File.Exists(path))
            {
                return;
            }

            var write = File.GetLastWriteTimeUtc(path);
            // An equal or older time, such as a file restored with an earlier timestamp, is
            // ignored.
            if (write <= _settingsFileWriteUtc)
            {
                return;
            }

            _settingsFileWriteUtc = write;
            ApplyGiftAndDecryptSettings(logSummary: true);
        }

        /// <summary>
        /// Adds each contributor with positive coins to the leaderboard and then saves the whole
        /// snapshot.
        /// </summary>
        private void OnRoundSettled(SettlementInfo info)
        {
            if (_leaderboard == null) return;
            foreach (var c in info.Contributions)
            {
                if (c.Coins <= 0) continue;
                // Coins are capped before the int cast, so a total above int.MaxValue is recorded
                // as 2,147,483,647.
                _leaderboard.Add(c.UserId, c.UserName, (int)Math.Min(c.Coins, int.MaxValue));
            }
            _leaderboardStore?.Save(_leaderboard.Snapshot());
        }

        /// <summary>
        /// Ignores items whose definition cannot be resolved or is not time-limited. Otherwise it
        /// records the pick against the current round for the cooldown and queues one inspection
        /// request.
        /// </summary>
        private void OnLimitedItemPicked(PlacedItem item, LiveMessage winner)
        {
            if (item == null || !item.TryGetDefinition(out var def) || !def.IsTimeLimited)
            {
                return;
            }

            _limitedItemCooldownStore.RecordObtained(def, _controller.CurrentRound.RoundIndex);
            // The video key is null for any limited kind other than the two with constants.
            _pendingLimitedInspection = new LimitedItemInspectionRequest(def, VideoKeyFor(def.LimitedKind), winner);
        }

        /// <summary>
        /// When an inspection is pending and the view exists, the next round starts only in the
        /// callback after the video. Otherwise it starts at once. The pending request is cleared
        /// before playback so it cannot be played twice. Without a view it is dropped.
        /// </summary>
        private void OnRoundEnded(RoundInfo _)
        {
            if (_pendingLimitedInspection.HasValue)
            {
                var request = _pendingLimitedInspection.Value;
                _pendingLimitedInspection = null;
                if (_inspectionVideoView != null)
                {
                    _inspectionVideoView.Play(request, () =>
                    {
                        // The callback checks again that the controller still exists and is
                        // running, because playback ends some time after the round ended.
                        if (_controller != null && _controller.Running) _controller.BeginNextRound();
                    });
                    return;
                }
            }

            if (_controller != null && _controller.Running) _controller.BeginNextRound();
        }

        private static string VideoKeyFor(LimitedItemKind kind)
        {
            switch (kind)
            {
                case LimitedItemKind.OceanTear:
                    return OceanTearInspectionVideoKey;
                case LimitedItemKind.HeartOfAfrica:
                    return HeartOfAfricaInspectionVideoKey;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Has no effect when nothing is subscribed to LimitedItemInspectionRequested.
        /// </summary>
        internal void RequestLimitedItemInspection(LimitedItemInspectionRequest request)
        {
            LimitedItemInspectionRequested?.Invoke(request);
        }

        // ---------------- 控制面板（ControlPort）----------------

        private void OnControlCommand(string line)
        {
            // Commands that arrive before Start has built the controller are dropped silently.
            if (_controller == null) return;

            // 保存设置后无需重启：随控制命令即时读取 settings.json（概率/礼物次数）。
            TryReloadSettingsIfChanged();

            if (!ControlCommand.TryParse(line, out var cmd))
            {
                Debug.LogWarning("[Deciphering] 无法解析控制命令: " + line);
                return;
            }

            // Type is normalized, so " GIFT " matches "gift" and a null type becomes an empty
            // string that ends up as unknown.
            var type = (cmd.Type ?? "").Trim().ToLowerInvariant();
            // Clearing the leaderboard is accepted even outside developer mode.
            if (type == "leaderboard_clear")
            {
                ClearLeaderboard();
                return;
            }

            // Outside developer mode, only chat and leaderboard_clear get past this point.
            if (!GameSettings.DeveloperMode && type != "chat")
            {
                Debug.LogWarning("[Deciphering] 非开发者模式，已忽略控制命令: " + cmd.Type + "。 请在控制面板勾选「开发者模式」并点击「保存设置」。");
                return;
            }

            // Blank or missing user names fall back to a fixed console name.
            var user = string.IsNullOrWhiteSpace(cmd.User) ? "控制台" : cmd.User.Trim();

            switch (type)
            {
                case "gift":
                    if (!CanAcceptGameplayControl("gift") || string.IsNullOrWhiteSpace(cmd.Name))
                    {
                        return;
                    }

                    var name = cmd.Name.Trim();
                    // A count below 1, such as 0 or -3, is sent as 1.
                    var count = cmd.Count >= 1 ? cmd.Count : 1;
                    // Gifts that are disabled or map to zero attempts are rejected here, before
                    // any message is built.
                    if (_controller.GiftTable.AttemptsForGift(name, count) <= 0)
                    {
                        Debug.LogWarning("[Deciphering] 礼物「" + name + "」未启用或次数为 0，已忽略。 请在控制面板勾选启用并保存 settings.json。");
                        return;
                    }

                    // Goes through the same ProcessLiveMessage path as real stream messages, using
                    // "ctrl" as the message source.
                    _controller.ProcessLiveMessage(LiveMessage.Gift("ctrl", user, name, count));
                    Debug.Log("[Deciphering] 控制命令 gift 已执行：" + name + "×" + count);
                    break;

                case "like":
                    if (!CanAcceptGameplayControl("like"))
                    {
                        return;
                    }

                    _controller.ProcessLiveMessage(LiveMessage.Like("ctrl", user, 1));
                    Debug.Log("[Deciphering] 控制命令 like 已执行（控制端口，非弹幕端口 20001）");
                    break;

                case "chat":
                    if (!CanAcceptGameplayControl("chat"))
                    {
                        return;
                    }

                    // Content takes priority, and Password is used only when Content is blank.
                    var content = string.IsNullOrWhiteSpace(cmd.Content) ? cmd.Password : cmd.Content;
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        return;
                    }

                    _controller.ProcessLiveMessage(LiveMessage.Chat("ctrl", user, content.Trim()));
                    Debug.Log("[Deciphering] 控制命令 chat 已执行：" + content.Trim());
                    break;

                case "force":
                    if (!CanAcceptGameplayControl("force"))
                    {
                        return;
                    }

                    // Password is passed as given, even when empty, to the forced success path.
                    _controller.ForceDecryptionSuccess(new LiveMessage("ctrl", user, cmd.Password));
                    Debug.Log("[Deciphering] 控制命令 force 已执行");
                    break;

                default:
                    Debug.LogWarning("[Deciphering] 未知控制命令类型: " + cmd.Type);
                    break;
            }
        }

        /// <summary>
        /// Every caller uses the default, so gameplay commands need an active round that is not in
        /// the item-picking phase.
        /// </summary>
        private bool CanAcceptGameplayControl(string commandType, bool requireDecrypting = true)
        {
            if (_controller == null)
            {
                Debug.LogWarning("[Deciphering] 控制命令 " + commandType + " 已收到，但游戏控制器未就绪。");
                return false;
            }

            if (requireDecrypting)
            {
                if (!_controller.RoundActive)
                {
                    Debug.LogWarning("[Deciphering] 控制命令 " + commandType + " 已收到，但当前不在破译阶段。 请先主菜单点「开始」进入对局，并等到密码机器出现后再试。");
                    return false;
                }

                if (_controller.IsPicking)
                {
                    Debug.LogWarning("[Deciphering] 控制命令 " + commandType + " 已收到，但当前在拿物品阶段，暂不接受破译指令。");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears both the in-memory board and the persisted store, so the history does not return
        /// after a reload.
        /// </summary>
        private void ClearLeaderboard()
        {
            if (_leaderboard == null) return;
            _leaderboard.Clear();
            _leaderboardStore?.Clear();
            Debug.Log("[Deciphering] 已通过控制面板清空排行榜。");
        }

        // ---------------- 工厂 ----------------

        private IRevealTargetSelector CreateRevealSelector(System.Random random)
        {
            // The window size applies only to sequential mode; every other mode uses the random
            // hidden-item selector.
            if (_revealMode == RevealMode.Sequential)
                return new SequentialItemSelector(random, _sequentialWindow);
            return new RandomHiddenItemSelector(random);
        }

        // ---------------- 运行中轮询 ----------------

        private void Update()
        {
            // Unscaled time keeps polling when Time.timeScale is 0; the interval resets to half a
            // second after each check.
            _settingsPollTimer -= Time.unscaledDeltaTime;
            if (_settingsPollTimer <= 0f)
            {
                _settingsPollTimer = 0.5f;
                TryReloadSettingsIfChanged();
            }

            // The avatar rescan uses scaled delta time, unlike the settings poll.
            AvatarTextureProvider.TickRescan(Time.deltaTime);
        }

        private void OnDestroy()
        {
            // Handlers are detached before Dispose, so nothing is routed back into this component
            // during teardown.
            ControlCommandDispatcher.Handler = null;
            if (_controller != null)
            {
                _controller.RoundSettled -= OnRoundSettled;
                _controller.ItemPicked -= OnLimitedItemPicked;
                _controller.RoundEnded -= OnRoundEnded;
            }
            _controller?.Dispose();
            _tcpSource = null;
            _likeThrottle = null;
        }
    }
}

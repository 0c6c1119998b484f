/*
 * Keeps one persistent object that owns the local TCP listener for live chat messages, a
 * like-throttling layer, an authorization filter and a TCP control server. It exposes the filtered
 * stream as an ILiveMessageSource. The object is created automatically after the first scene
 * loads, or on demand by EnsureMessageSource. It survives scene changes and destroys any duplicate
 * in Awake. Messages flow from TcpLiveMessageSource to ThrottledLikeSource to
 * AuthorizedLiveMessageSource, and then out through MessageReceived, gated on
 * LocalLicenseGate.IsAuthorized. Update pumps the listeners every frame and checks the settings
 * file about twice a second, rebuilding a listener whose port has changed.
 */
using System;
using System.IO;
using DecipheringMaster.Messaging;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 弹幕接入引导。游戏场景可能进入时会销毁由 Inspector 创建的多余物体，
    /// 因此真正的本地 TCP 监听可由本组件在玩耍前按需创建。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ClientLiveBootstrap : MonoBehaviour, ILiveMessageSource
    {
        /// <summary>
        /// The single live instance. It is set in Awake and cleared only in that instance's
        /// OnDestroy.
        /// </summary>
        private static ClientLiveBootstrap _instance;
        private TcpLiveMessageSource _tcpSource;
        private ThrottledLikeSource _likeThrottle;
        private AuthorizedLiveMessageSource _authorizedSource;
        private LocalLicenseGate _licenseGate;
        private TcpControlServer _controlServer;
        /// <summary>
        /// Makes sure DanmakuIntegrationBootstrap.Prepare runs once per instance, even though
        /// EnsureListening runs again after every listener restart.
        /// </summary>
        private bool _prepared;
        /// <summary>
        /// Starts at 0, so the first Update already checks the settings file.
        /// </summary>
        private float _settingsPollTimer;

        public static ClientLiveBootstrap Instance => _instance;
        public TcpLiveMessageSource TcpSource => _tcpSource;
        public ThrottledLikeSource LikeThrottle => _likeThrottle;
        public LocalLicenseGate LicenseGate => _licenseGate;

        /// <summary>授权门放行的直播消息；换端口重建监听后仍由同一对象转发。</summary>
        public event Action<LiveMessage> MessageReceived;

        /// <summary>
        /// Runs once after the first scene loads. It does nothing if an instance already exists,
        /// for example one placed in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoCreate()
        {
            if (_instance != null)
            {
                return;
            }

            var host = new GameObject(nameof(ClientLiveBootstrap));
            DontDestroyOnLoad(host);
            // AddComponent runs Awake straight away, which registers the instance and starts both
            // listeners.
            host.AddComponent<ClientLiveBootstrap>();
        }

        private void Awake()
        {
            // A second copy removes its own GameObject. Its OnDestroy then returns early, so the
            // live instance's listeners are left alone.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);

            // Reuses a gate component that is already on the object, and adds one only if it is
            // missing.
            _licenseGate = GetComponent<LocalLicenseGate>();
            if (_licenseGate == null)
            {
                _licenseGate = gameObject.AddComponent<LocalLicenseGate>();
            }

            // Settings are reloaded before the timestamp is recorded and the ports are read. This
            // way the listeners use the current file, and the first poll does not treat it as
            // changed.
            GameSettings.Reload();
            CaptureSettingsTimestamp();
            EnsureListening();
            EnsureControlListening();
        }

        /// <summary>
        /// Returns the bootstrap itself rather than an inner source. Subscribers to MessageReceived
        /// therefore keep receiving messages after the inner layers are rebuilt.
        /// </summary>
        public static ILiveMessageSource EnsureMessageSource()
        {
            if (_instance == null)
            {
                // Adding the component runs Awake synchronously, which assigns _instance before it
                // is dereferenced below.
                var host = new GameObject(nameof(ClientLiveBootstrap));
                DontDestroyOnLoad(host);
                host.AddComponent<ClientLiveBootstrap>();
            }

            _instance.EnsureListening();
            _instance.EnsureAuthorizedSource();
            return _instance;
        }

        private void EnsureListening()
        {
            // Three cases: already listening does nothing; an existing source that has stopped
            // listening is fully rebuilt; no source at all is built below.
            if (_tcpSource != null && _tcpSource.IsListening)
            {
                return;
            }

            if (_tcpSource != null)
            {
                // RestartDanmakuListener disposes the layers, sets them to null, and calls back
                // into this method, which then takes the build path.
                RestartDanmakuListener();
                return;
            }

            _tcpSource = new TcpLiveMessageSource(GameSettings.ListenPort, null, true);
            _tcpSource.UnparsedLineReceived += OnUnparsedLine;
            _tcpSource.ClientConnectionChanged += OnClientConnectionChanged;
            _tcpSource.DouyinAuthorizationReceived += OnDouyinAuthorizationReceived;
            _tcpSource.Start();

            // The throttle wraps the raw TCP source. Its numeric settings are fixed here rather
            // than read from GameSettings.
            _likeThrottle = new ThrottledLikeSource(
                _tcpSource,
                1f,
                4,
                0.15f);

            // Replaces the authorization layer, so that it wraps the new throttle instead of a
            // disposed one.
            ResetAuthorizedSource();

            Debug.Log($"[Deciphering] 弹幕接收器已启动 TCP {GameSettings.ListenPort}（ClientLiveBootstrap）");

            if (!_prepared)
            {
                DanmakuIntegrationBootstrap.Prepare(GameSettings.CreateGiftDecryptionTable());
                _prepared = true;
            }

            // The launch report is logged either way: as normal information on success and as a
            // warning on failure.
            if (GameSettings.AutoLaunchDanmakuExe)
            {
                if (DanmakuExeLauncher.TryLaunch(out var launchReport))
                {
                    Debug.Log($"[Deciphering] {launchReport}");
                }
                else
                {
                    Debug.LogWarning($"[Deciphering] {launchReport}");
                }
            }
        }

        private void Update()
        {
            // Counts down in unscaled time and re-arms to 0.5 s, so the settings file is checked
            // at most about twice a second.
            _settingsPollTimer -= Time.unscaledDeltaTime;
            if (_settingsPollTimer <= 0f)
            {
                _settingsPollTimer = 0.5f;
                TryReloadSettingsIfChanged();
            }

            // Null-conditional calls, because the listeners can be torn down and rebuilt between
            // frames.
            _tcpSource?.Pump();
            _likeThrottle?.Tick(Time.unscaledDeltaTime);
            _controlServer?.Pump();
        }

        private void EnsureControlListening()
        {
            var port = GameSettings.ControlPort;
            // An existing server is kept only if it is still listening on the currently configured
            // port. Otherwise it is detached, disposed and replaced.
            if (_controlServer != null && _controlServer.IsListening && _controlServer.Port == port)
            {
                return;
            }

            if (_controlServer != null)
            {
                _controlServer.CommandReceived -= OnControlCommandLine;
                _controlServer.Dispose();
                _controlServer = null;
            }

            _controlServer = new TcpControlServer(port, true);
            _controlServer.CommandReceived += OnControlCommandLine;
            _controlServer.Start();

            Debug.Log($"[Deciphering] 控制端口已在本地 TCP {port} 监听（主菜单起可用）。");
        }

        private static void OnControlCommandLine(string line)
        {
            // Hands the raw line to whatever handler is registered. If none is set, the line is
            // dropped and a warning is logged.
            if (ControlCommandDispatcher.TryDispatch(line))
            {
                return;
            }

            Debug.LogWarning(
                "[Deciphering] 控制命令已送达游戏，但当前没有处理器。" +
                " 请主菜单点「开始」进入对局后再试（不是打包问题，是尚未进入游戏场景）。");
        }

        /// <summary>
        /// MinValue records that there was no file at capture time, so any file that appears later
        /// counts as newer.
        /// </summary>
        private DateTime _settingsFileWriteUtc = DateTime.MinValue;

        private void CaptureSettingsTimestamp()
        {
            var path = GameSettings.FilePath;
            _settingsFileWriteUtc = File.Exists(path)
                ? File.GetLastWriteTimeUtc(path)
                : DateTime.MinValue;
        }

        private void TryReloadSettingsIfChanged()
        {
            var path = GameSettings.FilePath;
            if (!File.Exists(path))
            {
                return;
            }

            var writeTime = File.GetLastWriteTimeUtc(path);
            // Only a strictly newer write time triggers a reload. An unchanged or older timestamp
            // is ignored.
            if (writeTime <= _settingsFileWriteUtc)
            {
                return;
            }

            _settingsFileWriteUtc = writeTime;
            // GameInstaller 可能已先重读设置，旧端口以当前监听为准。
            var oldPort = _tcpSource != null ? _tcpSource.Port : GameSettings.ListenPort;
            var oldControlPort = _controlServer != null ? _controlServer.Port : GameSettings.ControlPort;
            GameSettings.Reload();

            // A listener is rebuilt only when its own port changed. Other settings take effect
            // through Reload alone.
            if (GameSettings.ListenPort != oldPort)
            {
                RestartDanmakuListener();
            }

            if (GameSettings.ControlPort != oldControlPort)
            {
                EnsureControlListening();
            }
        }

        /// <summary>
        /// Detaches from and disposes all three layers and sets them to null. EnsureListening then
        /// finds no source and builds a fresh chain. Handlers on the bootstrap's MessageReceived
        /// are untouched.
        /// </summary>
        private void RestartDanmakuListener()
        {
            if (_tcpSource != null)
            {
                _tcpSource.UnparsedLineReceived -= OnUnparsedLine;
                _tcpSource.ClientConnectionChanged -= OnClientConnectionChanged;
                _tcpSource.DouyinAuthorizationReceived -= OnDouyinAuthorizationReceived;
                _tcpSource.Dispose();
            }

            _authorizedSource?.Dispose();
            _likeThrottle?.Dispose();
            _tcpSource = null;
            _likeThrottle = null;
            _authorizedSource = null;

            EnsureListening();
        }

        private void OnDestroy()
        {
            // A duplicate destroyed in Awake must not dispose the live instance's listeners or
            // clear _instance.
            if (_instance != this)
            {
                return;
            }

            if (_tcpSource != null)
            {
                _tcpSource.UnparsedLineReceived -= OnUnparsedLine;
                _tcpSource.ClientConnectionChanged -= OnClientConnectionChanged;
                _tcpSource.DouyinAuthorizationReceived -= OnDouyinAuthorizationReceived;
                _tcpSource.Dispose();
            }

            if (_controlServer != null)
            {
                _controlServer.CommandReceived -= OnControlCommandLine;
                _controlServer.Dispose();
            }

            _authorizedSource?.Dispose();
            _likeThrottle?.Dispose();
            _tcpSource = null;
            _likeThrottle = null;
            _authorizedSource = null;
            _controlServer = null;
            _instance = null;
        }

        private ILiveMessageSource EnsureAuthorizedSource()
        {
            // Built only once a throttle exists. The lambda reads _licenseGate each time it is
            // evaluated, so later changes to authorization take effect without a rebuild.
            if (_authorizedSource == null && _likeThrottle != null)
            {
                _authorizedSource = new AuthorizedLiveMessageSource(
                    _likeThrottle,
                    () => _licenseGate != null && _licenseGate.IsAuthorized);
                _authorizedSource.MessageReceived += OnAuthorizedMessage;
            }

            // The cast gives both operands of ?? a common type. The throttle is returned only when
            // no authorized source was built.
            return (ILiveMessageSource)_authorizedSource ?? _likeThrottle;
        }

        private void OnAuthorizedMessage(LiveMessage message)
        {
            // Re-raises each message that passes the authorization filter on the bootstrap's own
            // event.
            MessageReceived?.Invoke(message);
        }

        private void ResetAuthorizedSource()
        {
            // Disposes the old layer before a new one is built around the current throttle.
            _authorizedSource?.Dispose();
            _authorizedSource = null;
            EnsureAuthorizedSource();
        }

        private static void OnClientConnectionChanged(bool connected)
        {
            Debug.Log(connected
                ? $"[Deciphering] 弹幕.exe 已连入 TCP {GameSettings.ListenPort}"
                : "[Deciphering] 弹幕.exe 已断开，等待重连…");
        }

        private static void OnUnparsedLine(string line)
        {
            // Blank lines are ignored silently. Any other line that could not be parsed is logged
            // as a warning.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            Debug.LogWarning($"[Deciphering] 未识别弹幕行: {line}");
        }

        private static void OnDouyinAuthorizationReceived(string douyinId)
        {
            // Ignored when there is no instance or no gate. Otherwise the account id is passed to
            // the license gate.
            if (_instance?._licenseGate == null)
            {
                return;
            }

            _instance._licenseGate.SetLiveDouyinId(douyinId);
            Debug.Log($"[Deciphering] Live account received: {douyinId}");
        }
    }
}

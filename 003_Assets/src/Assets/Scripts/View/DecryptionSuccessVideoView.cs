/*
 * Plays one randomly chosen cutscene full-screen when the bound controller raises
 * AllSlotsDecrypted, then invokes the callback that came with the event. Instance is kept on the
 * first component, and later duplicates destroy themselves. A clip is first prepared, and
 * OnPrepared starts it. Clip end, player error and prepare timeout all lead to CompletePlayback,
 * which resets state before calling the stored callback at most once. Frames are drawn each OnGUI
 * pass from the player's texture over the whole screen.
 */
using System;
using System.IO;
using DecipheringMaster.Game;
using UnityEngine;
using UnityEngine.Video;

namespace DecipheringMaster.View
{
    [DisallowMultipleComponent]
    public sealed class DecryptionSuccessVideoView : MonoBehaviour
    {
        public static DecryptionSuccessVideoView Instance { get; private set; }

        /// <summary>
        /// The value is a subfolder name joined directly onto Application.streamingAssetsPath.
        /// </summary>
        [Header("视频文件(相对于 StreamingAssets/DecryptionSuccess)")]
        [SerializeField]
        private string _videoFolder = "DecryptionSuccess";

        /// <summary>
        /// Blank entries are skipped and names are trimmed before the file check, so stray spaces
        /// in the Inspector do not hide a file.
        /// </summary>
        [SerializeField]
        private string[] _videoFileNames =
        {
            "decrypt_success.mp4",
            "success_opening.mp4",
            "success_chest.mp4",
            "success_unlock.mp4",
            "success_hud.mp4"
        };

        /// <summary>
        /// In immediate-mode GUI a lower depth is drawn on top, so the negative value puts the
        /// video over GUI scripts with higher depth.
        /// </summary>
        [SerializeField]
        private int _guiDepth = -300;

        /// <summary>
        /// A value of zero or less falls back to 8 seconds. The countdown runs only until
        /// prepareCompleted fires; a clip that is already playing has no time limit.
        /// </summary>
        [SerializeField]
        private float _prepareTimeoutSeconds = 8f;

        public bool IsPlaying => _visible;

        private VideoPlayer? _player;
        private DecryptionGameController? _controller;
        private Action? _onFinished;
        private bool _visible;
        private bool _prepareStarted;
        private float _prepareTimeoutRemaining;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // APIOnly makes the player render only to its texture, which OnGUI draws. Direct audio
            // output plays the soundtrack without needing an AudioSource.
            _player = GetComponent<VideoPlayer>();
            if (_player == null)
                _player = gameObject.AddComponent<VideoPlayer>();

            _player.playOnAwake = false;
            _player.isLooping = false;
            _player.waitForFirstFrame = true;
            _player.skipOnDrop = true;
            _player.renderMode = VideoRenderMode.APIOnly;
            _player.audioOutputMode = VideoAudioOutputMode.Direct;
            _player.prepareCompleted += OnPrepared;
            _player.loopPointReached += OnPlaybackCompleted;
            _player.errorReceived += OnPlaybackError;
        }

        /// <summary>
        /// Unsubscribes from the previous controller before subscribing to the new one, so
        /// rebinding never attaches the handler twice; passing null only detaches.
        /// </summary>
        public void Bind(DecryptionGameController controller)
        {
            if (_controller is not null)
                _controller.AllSlotsDecrypted -= OnAllSlotsDecrypted;

            _controller = controller;
            if (_controller is not null)
                _controller.AllSlotsDecrypted += OnAllSlotsDecrypted;
        }

        public bool TryPlayRandom(Action? onFinished)
        {
            var path = PickRandomExistingVideoPath();
            if (path == null)
            {
                Debug.LogWarning("[破译成功视频] 未找到任何过场视频,跳过。");
                return false;
            }

            return TryPlayPath(path, onFinished);
        }

        private void Update()
        {
            if (!_prepareStarted || !_visible)
                return;

            // Unscaled time keeps the timeout running even when Time.timeScale is 0.
            _prepareTimeoutRemaining -= Time.unscaledDeltaTime;
            if (_prepareTimeoutRemaining > 0f)
                return;

            Debug.LogWarning("[破译成功视频] Prepare 超时,跳过过场。");
            CompletePlayback();
        }

        /// <summary>
        /// Drops any pending callback without calling it.
        /// </summary>
        public void StopPlayback()
        {
            _prepareStarted = false;
            _prepareTimeoutRemaining = 0f;
            _visible = false;
            _onFinished = null;
            if (_player != null)
                _player.Stop();
        }

        private void OnAllSlotsDecrypted(Action? onComplete)
        {
            GameAudioPlayer.Instance?.StopDecryptLoop();
            GameAudioPlayer.Instance?.PlayDecryptionSuccess();

            // When no clip can be found, the completion callback runs at once, so the game
            // continues without the cutscene.
            if (!TryPlayRandom(onComplete))
                onComplete?.Invoke();
        }

        private bool TryPlayPath(string path, Action? onFinished)
        {
            // Stopping first discards the previous clip and its callback before the new one is
            // stored. This method always returns true; failures surface later through the error
            // event or the timeout.
            StopPlayback();
            _onFinished = onFinished;
            _visible = true;
            _prepareStarted = true;
            _prepareTimeoutRemaining = _prepareTimeoutSeconds > 0f ? _prepareTimeoutSeconds : 8f;
            _player!.source = VideoSource.Url;
            _player.url = path;
            _player.Prepare();
            return true;
        }

        private string? PickRandomExistingVideoPath()
        {
            if (_videoFileNames == null || _videoFileNames.Length == 0)
                return null;

            var folder = Path.Combine(Application.streamingAssetsPath, _videoFolder);
            // The search starts at a random index and wraps around, so a missing file does not
            // block the others. For example, with 5 names and a start of 3 the order is 3, 4, 0,
            // 1, 2.
            var startIndex = UnityEngine.Random.Range(0, _videoFileNames.Length);
            for (var offset = 0; offset < _videoFileNames.Length; offset++)
            {
                var fileName = _videoFileNames[(startIndex + offset) % _videoFileNames.Length];
                if (string.IsNullOrWhiteSpace(fileName))
                    continue;

                var path = Path.Combine(folder, fileName.Trim());
                if (File.Exists(path))
                    return path;
            }

            return null;
        }

        private void OnPrepared(VideoPlayer source)
        {
            // Ignores a prepare result that arrives after playback was stopped or timed out.
            if (!_visible || source != _player)
                return;

            _prepareStarted = false;
            _prepareTimeoutRemaining = 0f;
            source.Play();
        }

        private void OnPlaybackCompleted(VideoPlayer source)
        {
            if (source != _player)
                return;

            CompletePlayback();
        }

        private void OnPlaybackError(VideoPlayer source, string message)
        {
            if (source != _player)
                return;

            Debug.LogError($"[破译成功视频] 播放失败: {message}");
            CompletePlayback();
        }

        private void CompletePlayback()
        {
            // The guard makes repeated endings harmless, for example a timeout followed by a late
            // error.
            if (!_visible)
                return;

            _visible = false;
            _prepareStarted = false;
            _prepareTimeoutRemaining = 0f;
            _player!.Stop();
            // The field is cleared before the callback runs, so a callback that starts another
            // clip keeps that clip's own callback intact.
            var callback = _onFinished;
            _onFinished = null;
            callback?.Invoke();
        }

        private void OnGUI()
        {
            if (!_visible)
                return;

            GUI.depth = _guiDepth;
            var rect = new Rect(0f, 0f, Screen.width, Screen.height);
            var texture = _player != null ? _player.texture : null;
            // ScaleAndCrop fills the screen while keeping the aspect ratio, cropping any overflow.
            // Nothing is drawn until the player has a texture.
            if (texture != null)
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleAndCrop, false);
        }

        private void OnDestroy()
        {
            if (_controller is not null)
                _controller.AllSlotsDecrypted -= OnAllSlotsDecrypted;

            if (Instance == this)
                Instance = null;

            // Detaches the player events as well as the controller event, so a destroyed view
            // receives no further callbacks.
            if (_player != null)
            {
                _player.prepareCompleted -= OnPrepared;
                _player.loopPointReached -= OnPlaybackCompleted;
                _player.errorReceived -= OnPlaybackError;
                _player.Stop();
            }
        }
    }
}

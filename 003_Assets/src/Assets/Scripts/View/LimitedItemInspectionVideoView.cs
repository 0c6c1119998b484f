using System;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 限定道具检视视频:全屏播放 StreamingAssets/&lt;VideoKey&gt;.mp4,播完(或失败)后回调。
    /// 播放方式与 DecryptionSuccessVideoView 相同。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LimitedItemInspectionVideoView : MonoBehaviour
    {
        [SerializeField] private int _guiDepth = -310;
        [SerializeField] private float _prepareTimeoutSeconds = 8f;

        private VideoPlayer _player;
        private GameInstaller _installer;
        private Action _onFinished;
        private bool _visible;
        private float _prepareTimeoutRemaining;

        private void Awake()
        {
            _player = GetComponent<VideoPlayer>();
            if (_player == null)
                _player = gameObject.AddComponent<VideoPlayer>();

            _player.playOnAwake = false;
            _player.isLooping = false;
            _player.renderMode = VideoRenderMode.APIOnly;
            _player.audioOutputMode = VideoAudioOutputMode.Direct;
            _player.prepareCompleted += OnPrepared;
            _player.loopPointReached += OnPlaybackCompleted;
            _player.errorReceived += OnPlaybackError;
        }

        public void Bind(GameInstaller installer)
        {
            if (_installer != null)
                _installer.LimitedItemInspectionRequested -= OnInspectionRequested;

            _installer = installer;
            if (_installer != null)
                _installer.LimitedItemInspectionRequested += OnInspectionRequested;
        }

        public void Play(LimitedItemInspectionRequest request, Action onFinished)
        {
            CompletePlayback();

            var path = Path.Combine(Application.streamingAssetsPath, request.VideoKey + ".mp4");
            if (!File.Exists(path))
            {
                Debug.LogWarning("[Deciphering] 未找到限定道具检视视频,跳过: " + path);
                onFinished?.Invoke();
                return;
            }

            _onFinished = onFinished;
            _visible = true;
            _prepareTimeoutRemaining = _prepareTimeoutSeconds > 0f ? _prepareTimeoutSeconds : 8f;
            _player.source = VideoSource.Url;
            _player.url = path;
            _player.Prepare();
        }

        private void OnInspectionRequested(LimitedItemInspectionRequest request)
        {
            Play(request, null);
        }

        private void Update()
        {
            if (!_visible || _prepareTimeoutRemaining <= 0f)
                return;

            _prepareTimeoutRemaining -= Time.unscaledDeltaTime;
            if (_prepareTimeoutRemaining > 0f)
                return;

            Debug.LogWarning("[Deciphering] 限定道具检视视频 Prepare 超时,跳过。");
            CompletePlayback();
        }

        private void OnPrepared(VideoPlayer source)
        {
            if (!_visible)
                return;

            _prepareTimeoutRemaining = 0f;
            source.Play();
        }

        private void OnPlaybackCompleted(VideoPlayer source)
        {
            CompletePlayback();
        }

        private void OnPlaybackError(VideoPlayer source, string message)
        {
            Debug.LogWarning("[Deciphering] 限定道具检视视频播放失败: " + message);
            CompletePlayback();
        }

        private void CompletePlayback()
        {
            if (!_visible)
                return;

            _visible = false;
            _prepareTimeoutRemaining = 0f;
            _player.Stop();
            var callback = _onFinished;
            _onFinished = null;
            callback?.Invoke();
        }

        private void OnGUI()
        {
            if (!_visible)
                return;

            GUI.depth = _guiDepth;
            var texture = _player != null ? _player.texture : null;
            if (texture != null)
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), texture, ScaleMode.ScaleAndCrop, false);
        }

        private void OnDestroy()
        {
            if (_installer != null)
                _installer.LimitedItemInspectionRequested -= OnInspectionRequested;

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

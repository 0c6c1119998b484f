/*
 * Draws a full-screen background behind the UI on a screen-space overlay canvas that this
 * component builds itself, and switches the picture as a bound DecryptionGameController raises
 * round events. Event handlers only set two flags, _showUnrevealedBackground and
 * _showSuccessBackground, and drive an optional looping VideoPlayer; RefreshBackgroundTexture and
 * LateUpdate then turn those flags into a texture, a tint and a cover crop. Priority is the
 * success picture first, then the half-transparent video once it has a frame, then a main-menu
 * image loaded from disk, then the serialized scene background. Bind must be called for any change
 * to happen, and the canvas is torn down on disable and rebuilt on enable.
 */
using System;
using DecipheringMaster.Game;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;

namespace DecipheringMaster.View
{
    [DisallowMultipleComponent]
    public sealed class FullscreenBackgroundView : MonoBehaviour
    {
        [SerializeField]
        private Texture2D _background;
        [SerializeField]
        private Texture2D _decryptionSuccessBackground;
        [SerializeField]
        private BackgroundUsage _usage;
        [SerializeField]
        private bool _enableUnrevealedBackgroundVideos;
        /// <summary>
        /// Paths are relative to Application.streamingAssetsPath; an empty or null array falls back
        /// to the same two defaults in AvailableVideos.
        /// </summary>
        [Header("密码未揭晓时的动态背景（StreamingAssets 相对路径）")]
        [SerializeField]
        private string[] _unrevealedBackgroundVideos =
        {
            "UnrevealedBackgrounds/data1.mp4",
            "UnrevealedBackgrounds/data2.mp4"
        };

        private DecryptionGameController _controller;
        private VideoPlayer _videoPlayer;
        private Canvas _canvas;
        private RawImage _rawImage;
        private string _selectedVideoPath;
        private bool _showUnrevealedBackground;
        private bool _showSuccessBackground;
        /// <summary>
        /// Alpha applied to the video frame only, so the video shows at half strength over whatever
        /// is behind the canvas.
        /// </summary>
        private const float UnrevealedBackgroundOpacity = 0.5f;
        private const int BackgroundCanvasSortOrder = 0;
        private enum BackgroundUsage
        {
            Game,
            MainMenu
        }
        /// <summary>
        /// Owned by this component: created in LoadCustomBackground and destroyed in OnDestroy.
        /// </summary>
        private Texture2D _customBackground;
        private Texture2D _loadedSuccessBackground;

        /// <summary>
        /// The textures load before the canvas is built, so the first RefreshBackgroundTexture
        /// already has its final picture. OnEnable runs after this and finds the canvas already
        /// present.
        /// </summary>
        private void Awake()
        {
            LoadCustomBackground();
            EnsureSuccessBackgroundLoaded();
            EnsureBackgroundCanvas();
            RefreshBackgroundTexture();
        }

        private void OnEnable()
        {
            EnsureBackgroundCanvas();
            RefreshBackgroundTexture();
        }

        /// <summary>
        /// The canvas is a child object, so destroying it here and recreating it in OnEnable keeps
        /// exactly one background canvas per enabled component.
        /// </summary>
        private void OnDisable()
        {
            if (_canvas == null)
            {
                return;
            }

            Destroy(_canvas.gameObject);
            _canvas = null;
            _rawImage = null;
        }

        public Texture2D SceneBackground => _background;

        /// <summary>
        /// Calling Bind again first detaches from any earlier controller, so handlers are never
        /// attached twice; passing null just unbinds. The video player exists only when videos are
        /// enabled, which is why the password and unboxing events are hooked after
        /// EnsureVideoPlayer.
        /// </summary>
        public void Bind(DecryptionGameController controller)
        {
            Unbind();
            _controller = controller;
            if (_controller == null)
            {
                return;
            }

            _controller.RoundStarted += OnRoundStarted;
            _controller.AllSlotsDecrypted += OnAllSlotsDecrypted;
            _controller.RoundEnded += OnRoundEnded;

            if (!_enableUnrevealedBackgroundVideos)
            {
                return;
            }

            EnsureVideoPlayer();

            _controller.PasswordGenerated += OnPasswordGenerated;
            _controller.UnboxingStarted += OnUnboxingStarted;
        }

        /// <summary>
        /// Picks the video for the coming round but keeps it hidden until a password is generated.
        /// Random.Range with int arguments excludes the upper bound, so with two paths the index is
        /// 0 or 1.
        /// </summary>
        private void OnRoundStarted(RoundInfo _)
        {
            _showSuccessBackground = false;
            if (!_enableUnrevealedBackgroundVideos)
            {
                return;
            }

            var videos = AvailableVideos();
            _selectedVideoPath = videos[UnityEngine.Random.Range(0, videos.Length)];
            _showUnrevealedBackground = false;
            _videoPlayer.Stop();
            RefreshBackgroundTexture();
        }

        /// <summary>
        /// If no round has started yet, OnRoundStarted is run first to choose a path, which also
        /// clears the success flag and stops the player.
        /// </summary>
        private void OnPasswordGenerated(string _)
        {
            if (string.IsNullOrEmpty(_selectedVideoPath))
            {
                OnRoundStarted(default);
            }

            _showUnrevealedBackground = true;
            var url = System.IO.Path.Combine(Application.streamingAssetsPath, _selectedVideoPath);
            // The url is reassigned only when it differs ignoring case, so the same clip on
            // consecutive rounds resumes without reloading.
            if (!string.Equals(_videoPlayer.url, url, StringComparison.OrdinalIgnoreCase))
            {
                _videoPlayer.Stop();
                _videoPlayer.url = url;
            }

            _videoPlayer.Play();
            RefreshBackgroundTexture();
        }

        /// <summary>
        /// Pausing rather than stopping keeps the current frame, although the success picture now
        /// takes priority anyway.
        /// </summary>
        private void OnAllSlotsDecrypted(Action _)
        {
            _showUnrevealedBackground = false;
            _showSuccessBackground = true;
            if (_videoPlayer != null)
            {
                _videoPlayer.Pause();
            }

            RefreshBackgroundTexture();
        }

        private void OnUnboxingStarted(UnboxInfo _)
        {
            _showUnrevealedBackground = false;
            if (_videoPlayer != null)
            {
                _videoPlayer.Pause();
            }

            RefreshBackgroundTexture();
        }

        private void OnRoundEnded(RoundInfo _)
        {
            _showSuccessBackground = false;
            _showUnrevealedBackground = false;
            if (_videoPlayer != null)
            {
                _videoPlayer.Stop();
            }

            RefreshBackgroundTexture();
        }

        private string[] AvailableVideos()
        {
            if (_unrevealedBackgroundVideos != null && _unrevealedBackgroundVideos.Length > 0)
            {
                return _unrevealedBackgroundVideos;
            }

            return new[]
            {
                "UnrevealedBackgrounds/data1.mp4",
                "UnrevealedBackgrounds/data2.mp4"
            };
        }

        /// <summary>
        /// Reuses an existing VideoPlayer on the object or adds one. Audio is off and the output is
        /// read back through VideoPlayer.texture; because of waitForFirstFrame that texture can
        /// still be null right after Play, which LateUpdate covers.
        /// </summary>
        private void EnsureVideoPlayer()
        {
            if (_videoPlayer != null)
            {
                return;
            }

            _videoPlayer = GetComponent<VideoPlayer>();
            if (_videoPlayer == null)
            {
                _videoPlayer = gameObject.AddComponent<VideoPlayer>();
            }

            _videoPlayer.playOnAwake = false;
            _videoPlayer.isLooping = true;
            _videoPlayer.waitForFirstFrame = true;
            _videoPlayer.skipOnDrop = true;
            _videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            _videoPlayer.errorReceived += OnVideoError;
        }

        private static void OnVideoError(VideoPlayer _, string message)
        {
            Debug.LogError("[Deciphering] 动态背景播放失败：" + message);
        }

        /// <summary>
        /// The scaler matches height fully against a 1080x1920 portrait reference. The image is
        /// anchored to all four corners with zero offsets so it stretches over the whole canvas,
        /// and raycastTarget is off so it never catches clicks.
        /// </summary>
        private void EnsureBackgroundCanvas()
        {
            if (_canvas != null)
            {
                return;
            }

            var canvasObject = new GameObject("BackgroundCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(transform, false);
            _canvas = canvasObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = BackgroundCanvasSortOrder;

            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080f, 1920f);
            scaler.matchWidthOrHeight = 1f;
            canvasObject.AddComponent<GraphicRaycaster>();

            var imageObject = new GameObject("BackgroundImage", typeof(RectTransform));
            imageObject.transform.SetParent(canvasObject.transform, false);
            _rawImage = imageObject.AddComponent<RawImage>();
            _rawImage.raycastTarget = false;
            var rect = imageObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Runs every frame because the video texture appears only after the first frame is decoded
        /// and the screen aspect can change; the texture is reassigned only when it differs, but
        /// the tint and crop are reapplied every frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_rawImage == null)
            {
                return;
            }

            var showingVideo = !_showSuccessBackground &&
                               _showUnrevealedBackground &&
                               _videoPlayer != null &&
                               _videoPlayer.texture != null;

            var texture = ResolveBackgroundTexture(showingVideo);
            if (_rawImage.texture != texture)
            {
                _rawImage.texture = texture;
            }

            _rawImage.color = showingVideo
                ? new Color(1f, 1f, 1f, UnrevealedBackgroundOpacity)
                : Color.white;
            ApplyCoverCrop(_rawImage, texture);
        }

        /// <summary>
        /// Same resolution as LateUpdate, applied at once so an event shows its change without
        /// waiting a frame.
        /// </summary>
        private void RefreshBackgroundTexture()
        {
            if (_rawImage == null)
            {
                return;
            }

            var showingVideo = !_showSuccessBackground &&
                               _showUnrevealedBackground &&
                               _videoPlayer != null &&
                               _videoPlayer.texture != null;

            var texture = ResolveBackgroundTexture(showingVideo);
            _rawImage.texture = texture;
            _rawImage.color = showingVideo
                ? new Color(1f, 1f, 1f, UnrevealedBackgroundOpacity)
                : Color.white;
            ApplyCoverCrop(_rawImage, texture);
        }

        /// <summary>
        /// Crops the texture to fill the screen without stretching. Example: a 1080x1920 screen
        /// (aspect 0.5625) with a 1920x1080 texture (aspect 1.778) gives width 0.5625 / 1.778 =
        /// 0.316, so uvRect x = (1 - 0.316) / 2 = 0.342 and the centre third of the width shows at
        /// full height. A 1000x2000 texture (aspect 0.5) instead gives height 0.889, y = 0.056.
        /// </summary>
        private static void ApplyCoverCrop(RawImage image, Texture texture)
        {
            if (image == null || texture == null || texture.width <= 0 || texture.height <= 0)
            {
                image.uvRect = new Rect(0f, 0f, 1f, 1f);
                return;
            }

            var screenAspect = (float)Screen.width / Screen.height;
            var textureAspect = (float)texture.width / texture.height;

            if (textureAspect > screenAspect)
            {
                var width = screenAspect / textureAspect;
                image.uvRect = new Rect((1f - width) * 0.5f, 0f, width, 1f);
            }
            else
            {
                var height = textureAspect / screenAspect;
                image.uvRect = new Rect(0f, (1f - height) * 0.5f, 1f, height);
            }
        }

        private void OnDestroy()
        {
            Unbind();
            if (_videoPlayer != null)
            {
                _videoPlayer.errorReceived -= OnVideoError;
            }

            if (_customBackground != null)
            {
                Destroy(_customBackground);
            }
        }

        /// <summary>
        /// When the success picture is missing, this falls back to the scene background rather than
        /// the custom one.
        /// </summary>
        private Texture ResolveBackgroundTexture(bool showingVideo)
        {
            if (_showSuccessBackground)
            {
                return GetSuccessBackground() ?? _background;
            }

            if (showingVideo)
            {
                return _videoPlayer.texture;
            }

            return _customBackground != null ? _customBackground : _background;
        }

        private Texture2D GetSuccessBackground()
        {
            if (_decryptionSuccessBackground != null)
            {
                return _decryptionSuccessBackground;
            }

            return _loadedSuccessBackground;
        }

        /// <summary>
        /// The serialized success texture wins; the Resources asset is loaded only when that field
        /// is empty, and a failed load just leaves GetSuccessBackground returning null.
        /// </summary>
        private void EnsureSuccessBackgroundLoaded()
        {
            if (_decryptionSuccessBackground != null)
            {
                return;
            }

            _loadedSuccessBackground = Resources.Load<Texture2D>("DecryptionSuccessBg");
            if (_loadedSuccessBackground == null)
            {
                Debug.LogWarning("[Deciphering] 未找到破译成功背景 Resources/DecryptionSuccessBg");
            }
        }

        /// <summary>
        /// Only the MainMenu usage reads a custom image, from the absolute or working-directory
        /// path stored in GameSettings. Every failure logs a warning and leaves _customBackground
        /// null, so the default background is used.
        /// </summary>
        private void LoadCustomBackground()
        {
            if (_usage == BackgroundUsage.Game)
            {
                return;
            }

            var path = GameSettings.MainMenuBackgroundPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            Texture2D texture = null;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Debug.LogWarning("[Deciphering] 自定义背景不存在，改用默认背景：" + path);
                    return;
                }

                // The 2x2 size is only a starting size; LoadImage replaces it with the decoded
                // image size.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(System.IO.File.ReadAllBytes(path), false))
                {
                    Destroy(texture);
                    Debug.LogWarning("[Deciphering] 无法识别自定义背景，改用默认背景：" + path);
                    return;
                }

                texture.name = "Custom" + _usage + "Background";
                _customBackground = texture;
                Debug.Log("[Deciphering] 已加载自定义背景：" + path);
            }
            catch (Exception exception)
            {
                if (texture != null)
                {
                    Destroy(texture);
                }

                Debug.LogWarning("[Deciphering] 读取自定义背景失败，改用默认背景：" + path + "\n" + exception.Message);
            }
        }

        /// <summary>
        /// Detaches all five handlers, including the two that Bind skips when videos are disabled.
        /// </summary>
        private void Unbind()
        {
            if (_controller == null)
            {
                return;
            }

            _controller.RoundStarted -= OnRoundStarted;
            _controller.AllSlotsDecrypted -= OnAllSlotsDecrypted;
            _controller.RoundEnded -= OnRoundEnded;
            _controller.PasswordGenerated -= OnPasswordGenerated;
            _controller.UnboxingStarted -= OnUnboxingStarted;
            _controller = null;
        }
    }
}

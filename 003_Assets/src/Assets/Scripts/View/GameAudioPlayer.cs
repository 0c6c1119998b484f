/*
 * Plays background music, one-shot effects, random search clips, a shared "unlock" channel and
 * random voice lines, all from five AudioSources on this object that are matched to roles by
 * component order. Clips not set in the inspector are loaded lazily from Resources. Bind hooks the
 * decryption controller and a view: auto decryption starts a looping decrypt sound, a resolved
 * chat guess interrupts it with check and error clips and a coroutine restarts it if the round
 * continues, and full decryption or unboxing stops it. Voice lines are video files played through
 * an audio-only VideoPlayer, drawn from a no-repeat pool with a cooldown.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DecipheringMaster.Game;
using DecipheringMaster.Messaging;
using DecipheringMaster.View.Decryption;
using UnityEngine;
using UnityEngine.Video;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 统一管理游戏背景音乐、音效与可控制的开锁音效。
    /// 正确/错误猜测和全部解密后会打断开锁加载音。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameAudioPlayer : MonoBehaviour
    {
        [Header("背景音乐")]
        [SerializeField] private AudioClip _musicClip;
        /// <summary>
        /// Checked once in Start together with _musicClip; PlayMusic can still start music later
        /// when this is off.
        /// </summary>
        [SerializeField] private bool _playMusicOnStart = true;
        /// <summary>
        /// Change at runtime through MusicVolume so the live source is updated too;
        /// EnsureAudioSources also reapplies it on every call.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _musicVolume = 1f;

        [Header("音效")]
        [SerializeField, Range(0f, 1f)] private float _soundEffectVolume = 1f;

        [Header("开锁结果音效")]
        [SerializeField] private AudioClip _unlockErrorClip;
        [SerializeField] private AudioClip _unlockSuccessClip;

        [Header("随机台词")]
        [SerializeField, Range(0f, 1f)] private float _voiceLinePlayChance = 0.1f;
        /// <summary>
        /// Bounds of the cooldown after the whole pool has played; DisableCompletedVoiceLine orders
        /// them, so swapped values still work.
        /// </summary>
        [SerializeField, Min(0f)] private float _voiceLineCooldownMinSeconds = 5f;
        [SerializeField, Min(0f)] private float _voiceLineCooldownMaxSeconds = 12f;

        /// <summary>
        /// Names under StreamingAssets/VoiceLines; array positions are the indices kept in the
        /// pool.
        /// </summary>
        [SerializeField] private string[] _voiceLineFiles = { "台词1.mp4", "台词2.mp4", "台词3.mp4", "台词4.mp4" };

        /// <summary>
        /// Filled by EnsureAudioSources from the component's AudioSources in order: music, sound
        /// effect, voice line, unlock, search.
        /// </summary>
        private AudioSource _musicSource;
        private AudioSource _soundEffectSource;
        /// <summary>
        /// Carries the decrypt loop and every check, error, success and unlock result clip, one at
        /// a time.
        /// </summary>
        private AudioSource _unlockSource;
        private AudioSource _searchSource;
        private AudioSource _voiceLineSource;
        private VideoPlayer _voiceLinePlayer;
        /// <summary>
        /// -1 means no line is being prepared or played.
        /// </summary>
        private int _currentVoiceLineIndex = -1;
        /// <summary>
        /// SelectNextVoiceLineIndex avoids this index, which matters right after the pool refills.
        /// </summary>
        private int _lastCompletedVoiceLineIndex = -1;
        /// <summary>
        /// Indices not yet completed in the current round of the pool.
        /// </summary>
        private readonly List<int> _availableVoiceLineIndices = new List<int>();
        private DecryptionGameController _controller;
        private PasswordGuessView _passwordView;
        private DecryptionDynamicUIView _dynamicView;
        /// <summary>
        /// True from Prepare until completion, error or StopVoiceLine; blocks new lines meanwhile.
        /// </summary>
        private bool _voiceLineBusy;
        private bool _voiceLinePoolInitialized;
        /// <summary>
        /// Time.realtimeSinceStartup at which an emptied pool may refill; 0 means no cooldown is
        /// pending.
        /// </summary>
        private float _voiceLinePoolAvailableAt;
        private Coroutine _guessSoundRoutine;
        private Coroutine _successSoundRoutine;
        private AudioClip _checkClip;
        private AudioClip _decryptClip;
        private AudioClip _decryptedClip;
        /// <summary>
        /// Null until the first load; becomes an empty array if any of the three clips is missing,
        /// and because it is then non-null the load is not retried.
        /// </summary>
        private AudioClip[] _searchClips;
        private const string VoiceLineFolder = "VoiceLines";
        private const string UnlockErrorResourcePath = "Audio/unlock_error";
        private const string UnlockSuccessResourcePath = "Audio/unlock_success";
        private const string CheckResourcePath = "Audio/check";
        private const string DecryptResourcePath = "Audio/decrypt";
        private const string DecryptedResourcePath = "Audio/decrypted";
        private const string SearchOneResourcePath = "Audio/search_1";
        private const string SearchTwoResourcePath = "Audio/search_2";
        private const string SearchThreeResourcePath = "Audio/search_3";

        /// <summary>
        /// The last instance to run Awake wins; OnDestroy clears it only if it still points here.
        /// </summary>
        public static GameAudioPlayer Instance { get; private set; }
        public float MusicVolume
        {
            get => _musicVolume;
            set
            {
                // Out-of-range values are clamped, e.g. 1.5 becomes 1.
                _musicVolume = Mathf.Clamp01(value);
                if (_musicSource != null)
                    _musicSource.volume = _musicVolume;
            }
        }
        
        public float SoundEffectVolume
        {
            get => _soundEffectVolume;
            set
            {
                // Music is left alone; every other source follows this value.
                _soundEffectVolume = Mathf.Clamp01(value);
                if (_soundEffectSource != null)
                    _soundEffectSource.volume = _soundEffectVolume;
                if (_unlockSource != null)
                    _unlockSource.volume = _soundEffectVolume;
                if (_searchSource != null)
                    _searchSource.volume = _soundEffectVolume;
                if (_voiceLineSource != null)
                    _voiceLineSource.volume = _soundEffectVolume;
            }
        }

        public bool IsVoiceLinePlaying => _voiceLineBusy;
        /// <summary>
        /// Also true while the decrypt loop runs, so it does not tell a result clip from the loop.
        /// </summary>
        public bool IsUnlockSoundPlaying => _unlockSource != null && _unlockSource.isPlaying;

        private void Awake()
        {
            if (Instance != null && Instance != this)
                Debug.LogWarning("[Deciphering] 场景中存在多个 GameAudioPlayer，将使用最后加载的实例。", this);
            Instance = this;
            // Sources must exist before the VideoPlayer is routed to the voice line source.
            ResetVoiceLinePool();
            EnsureAudioSources();
            EnsureUnlockClips();
            EnsureDecryptionClips();
            EnsureVoiceLinePlayer();
        }

        private void Start()
        {
            if (_playMusicOnStart && _musicClip != null)
                PlayMusic(_musicClip);
        }

        private void OnDestroy()
        {
            // Drops controller and view subscriptions so no event reaches a destroyed component.
            Unbind();
            if (_voiceLinePlayer != null)
            {
                _voiceLinePlayer.prepareCompleted -= OnVoiceLinePrepared;
                _voiceLinePlayer.loopPointReached -= OnVoiceLineCompleted;
                _voiceLinePlayer.errorReceived -= OnVoiceLineError;
            }
            if (Instance == this) Instance = null;
        }

        public void Bind(DecryptionGameController controller, PasswordGuessView passwordView = null, DecryptionDynamicUIView dynamicView = null)
        {
            // Unbinding first keeps a repeated Bind from adding the handlers twice.
            Unbind();
            _controller = controller;
            _passwordView = passwordView;
            _dynamicView = dynamicView;
            // With a null controller the views are stored but none of their events are subscribed.
            if (_controller == null) return;

            _controller.AutoDecryptionResolved += OnAutoDecryptionResolved;
            _controller.ChatGuessResolved += OnChatGuessResolved;
            _controller.AllSlotsDecrypted += OnAllSlotsDecrypted;
            _controller.UnboxingStarted += OnUnboxingStarted;
            // Only one view drives AutoGuessStep; the dynamic view wins when both are given.
            if (_dynamicView != null) _dynamicView.AutoGuessStep += OnAutoGuessStep;
            else if (_passwordView != null) _passwordView.AutoGuessStep += OnAutoGuessStep;
        }

        public void PlayMusic(AudioClip clip)
        {
            if (clip == null) return;
            EnsureAudioSources();
            if (_musicSource.clip != clip) _musicSource.clip = clip;
            // Play runs only when the source is idle, so calling again with the current clip does
            // not restart it.
            if (!_musicSource.isPlaying) _musicSource.Play();
        }

        public void PauseMusic()
        {
            if (_musicSource != null) _musicSource.Pause();
        }

        public void ResumeMusic()
        {
            // UnPause is skipped when no clip was ever assigned.
            if (_musicSource != null && _musicSource.clip != null) _musicSource.UnPause();
        }

        public void StopMusic()
        {
            if (_musicSource != null) _musicSource.Stop();
        }

        /// <summary>
        /// 随机播放一段搜索音效，音效不完整时返回 false。
        /// </summary>
        public bool PlaySearchSequence(float duration)
        {
            EnsureAudioSources();
            EnsureSearchClips();
            // An empty array means at least one of the three clips failed to load.
            if (_searchClips.Length == 0)
            {
                Debug.LogWarning("[Deciphering] 搜索音效不完整，需要 search_1、search_2、search_3。", this);
                return false;
            }
            StopSearchSequence();
            // Random.Range with ints excludes the upper bound, so each of the three clips can be
            // picked.
            _searchSource.clip = _searchClips[Random.Range(0, _searchClips.Length)];
            _searchSource.Play();
            return true;
        }

        /// <summary>
        /// 手动停止搜索音效（不影响循环解锁音和其他音效）。
        /// </summary>
        public void StopSearchSequence()
        {
            if (_searchSource == null) return;
            _searchSource.Stop();
            _searchSource.clip = null;
        }

        /// <summary>
        /// 开始循环播放解锁加载音。会覆盖正在播放的结果音效。
        /// </summary>
        public void StartDecryptLoop()
        {
            EnsureAudioSources();
            EnsureDecryptionClips();
            if (_decryptClip == null) return;
            // Cancels a pending guess sequence so it cannot replay an error clip or restart the
            // loop later.
            if (_guessSoundRoutine != null)
            {
                StopCoroutine(_guessSoundRoutine);
                _guessSoundRoutine = null;
            }
            _unlockSource.loop = true;
            _unlockSource.clip = _decryptClip;
            // Play runs only when the source is idle.
            if (!_unlockSource.isPlaying)
                _unlockSource.Play();
        }

        /// <summary>
        /// 停止循环的解锁加载音（保留判定音效播放时不致被误停）。
        /// </summary>
        public void StopDecryptLoop()
        {
            if (_unlockSource == null) return;
            if (!_unlockSource.isPlaying) return;
            // Stops nothing but the looping decrypt clip, so a check, error or result clip keeps
            // playing.
            if (!_unlockSource.loop || _unlockSource.clip != _decryptClip) return;
            _unlockSource.loop = false;
            _unlockSource.Stop();
            _unlockSource.clip = null;
        }

        public bool TryPlayDecryptProcess()
        {
            StartDecryptLoop();
            // True whenever the decrypt clip is available, which is exactly when the loop was set
            // up.
            return _decryptClip != null;
        }

        public void PlayDecryptionSuccess(System.Action onComplete = null)
        {
            EnsureAudioSources();
            EnsureDecryptionClips();
            // A still-running earlier call is cancelled and its onComplete is never invoked.
            if (_successSoundRoutine != null)
                StopCoroutine(_successSoundRoutine);
            _successSoundRoutine = StartCoroutine(PlayDecryptionSuccessRoutine(onComplete));
        }

        public void PlaySoundEffect(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            EnsureAudioSources();
            // PlayOneShot overlaps with whatever is already on the sound effect source.
            _soundEffectSource.PlayOneShot(clip, Mathf.Clamp01(volumeScale));
        }

        public bool TryPlayUnlockResult(bool success)
        {
            EnsureAudioSources();
            // Refuses while the unlock channel plays anything, including the decrypt loop.
            if (_unlockSource.isPlaying)
                return false;

            EnsureUnlockClips();
            AudioClip clip = success ? _unlockSuccessClip : _unlockErrorClip;
            if (clip == null)
            {
                Debug.LogWarning($"[Deciphering] 找不到{(success ? "成功" : "失败")}开锁音效。", this);
                return false;
            }
            _unlockSource.clip = clip;
            _unlockSource.Play();
            return true;
        }

        public bool TryPlayRandomVoiceLine()
        {
            if (_voiceLineBusy || _voiceLineFiles == null || _voiceLineFiles.Length == 0)
                return false;

            // Refills the pool first if its cooldown has passed.
            RefreshVoiceLinePoolIfReady();
            if (_availableVoiceLineIndices.Count == 0)
                return false;

            // The chance roll comes after the pool check, so a failed roll uses up no line.
            if (Random.value >= _voiceLinePlayChance)
                return false;

            _currentVoiceLineIndex = SelectNextVoiceLineIndex();
            string fileName = _voiceLineFiles[_currentVoiceLineIndex];
            string path = Path.Combine(Application.streamingAssetsPath, VoiceLineFolder, fileName);
            // A missing file leaves the index in the pool, so it can be picked again.
            if (!File.Exists(path))
            {
                _currentVoiceLineIndex = -1;
                Debug.LogWarning($"[Deciphering] 找不到台词文件：{path}", this);
                return false;
            }

            EnsureVoiceLinePlayer();
            // Preparation is asynchronous; playback starts in OnVoiceLinePrepared only if this
            // flag is still set.
            _voiceLineBusy = true;
            try
            {
                _voiceLinePlayer.url = path;
                _voiceLinePlayer.Prepare();
                return true;
            }
            catch (System.Exception exception)
            {
                // A throwing Prepare leaves the index in the pool and frees the player for another
                // try.
                _voiceLineBusy = false;
                _currentVoiceLineIndex = -1;
                Debug.LogWarning($"[Deciphering] 无法准备台词文件：{exception.Message}", this);
                return false;
            }
        }

        public void StopVoiceLine()
        {
            // A stopped line does not count as completed and stays in the pool; clearing the flag
            // before preparation finishes also cancels the pending playback.
            if (_voiceLinePlayer != null)
                _voiceLinePlayer.Stop();
            _voiceLineBusy = false;
            _currentVoiceLineIndex = -1;
        }

        private void EnsureAudioSources()
        {
            // Missing slots are added as new components, so after the first call five sources
            // exist and later calls reuse them.
            AudioSource[] sources = GetComponents<AudioSource>();
            _musicSource = sources.Length > 0 ? sources[0] : gameObject.AddComponent<AudioSource>();
            _soundEffectSource = sources.Length > 1 ? sources[1] : gameObject.AddComponent<AudioSource>();
            _voiceLineSource = sources.Length > 2 ? sources[2] : gameObject.AddComponent<AudioSource>();
            _unlockSource = sources.Length > 3 ? sources[3] : gameObject.AddComponent<AudioSource>();
            _searchSource = sources.Length > 4 ? sources[4] : gameObject.AddComponent<AudioSource>();

            ConfigureSource(_musicSource, _musicVolume);
            ConfigureSource(_soundEffectSource, _soundEffectVolume);
            ConfigureSource(_voiceLineSource, _soundEffectVolume);
            ConfigureSource(_unlockSource, _soundEffectVolume);
            ConfigureSource(_searchSource, _soundEffectVolume);
            _musicSource.loop = true;
            _soundEffectSource.loop = false;
            _voiceLineSource.loop = false;
            // A playing loop is left looping so repeated calls do not break a running decrypt
            // sound.
            if (!_unlockSource.isPlaying) _unlockSource.loop = false;
            _searchSource.loop = false;

            // Falls back to the inspector clip only when the source has none.
            if (_musicSource.clip == null) _musicSource.clip = _musicClip;
        }

        private void EnsureUnlockClips()
        {
            // Only empty slots are loaded, so inspector clips take precedence.
            if (_unlockErrorClip == null)
                _unlockErrorClip = Resources.Load<AudioClip>(UnlockErrorResourcePath);
            if (_unlockSuccessClip == null)
                _unlockSuccessClip = Resources.Load<AudioClip>(UnlockSuccessResourcePath);
        }

        private void EnsureDecryptionClips()
        {
            if (_checkClip == null) _checkClip = Resources.Load<AudioClip>(CheckResourcePath);
            if (_decryptClip == null) _decryptClip = Resources.Load<AudioClip>(DecryptResourcePath);
            if (_decryptedClip == null) _decryptedClip = Resources.Load<AudioClip>(DecryptedResourcePath);
        }

        private void EnsureSearchClips()
        {
            // Loaded once; see _searchClips for the cached failure case.
            if (_searchClips != null) return;

            AudioClip clipOne = Resources.Load<AudioClip>(SearchOneResourcePath);
            AudioClip clipTwo = Resources.Load<AudioClip>(SearchTwoResourcePath);
            AudioClip clipThree = Resources.Load<AudioClip>(SearchThreeResourcePath);
            _searchClips = clipOne != null && clipTwo != null && clipThree != null
                ? new[] { clipOne, clipTwo, clipThree }
                : System.Array.Empty<AudioClip>();
        }

        private void EnsureVoiceLinePlayer()
        {
            EnsureAudioSources();
            if (_voiceLinePlayer == null)
            {
                _voiceLinePlayer = GetComponent<VideoPlayer>();
                if (_voiceLinePlayer == null)
                    _voiceLinePlayer = gameObject.AddComponent<VideoPlayer>();
            }

            _voiceLinePlayer.playOnAwake = false;
            _voiceLinePlayer.isLooping = false;
            _voiceLinePlayer.source = VideoSource.Url;
            // APIOnly renders no video; only the first audio track is routed to the voice line
            // source.
            _voiceLinePlayer.renderMode = VideoRenderMode.APIOnly;
            _voiceLinePlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            _voiceLinePlayer.controlledAudioTrackCount = 1;
            _voiceLinePlayer.EnableAudioTrack(0, true);
            _voiceLinePlayer.SetTargetAudioSource(0, _voiceLineSource);
            // Removing before adding keeps each handler attached once, since this runs in Awake
            // and before every line.
            _voiceLinePlayer.prepareCompleted -= OnVoiceLinePrepared;
            _voiceLinePlayer.loopPointReached -= OnVoiceLineCompleted;
            _voiceLinePlayer.errorReceived -= OnVoiceLineError;
            _voiceLinePlayer.prepareCompleted += OnVoiceLinePrepared;
            _voiceLinePlayer.loopPointReached += OnVoiceLineCompleted;
            _voiceLinePlayer.errorReceived += OnVoiceLineError;
        }

        private void Unbind()
        {
            // Removing a handler that was never added is harmless, so both views are detached.
            if (_dynamicView != null) _dynamicView.AutoGuessStep -= OnAutoGuessStep;
            if (_passwordView != null) _passwordView.AutoGuessStep -= OnAutoGuessStep;
            if (_controller != null)
            {
                _controller.AutoDecryptionResolved -= OnAutoDecryptionResolved;
                _controller.ChatGuessResolved -= OnChatGuessResolved;
                _controller.AllSlotsDecrypted -= OnAllSlotsDecrypted;
                _controller.UnboxingStarted -= OnUnboxingStarted;
            }
            _controller = null;
            _passwordView = null;
            _dynamicView = null;
        }

        private void ResetVoiceLinePool()
        {
            _availableVoiceLineIndices.Clear();
            if (_voiceLineFiles != null)
            {
                // Adds every index, 0 up to the file count minus one.
                for (int index = 0; index < _voiceLineFiles.Length; index++)
                    _availableVoiceLineIndices.Add(index);
            }

            _voiceLinePoolInitialized = true;
            // Resetting the time to 0 marks that no cooldown is pending.
            _voiceLinePoolAvailableAt = 0f;
        }

        private void RefreshVoiceLinePoolIfReady()
        {
            // Builds the pool on first use if it was never built.
            if (!_voiceLinePoolInitialized)
            {
                ResetVoiceLinePool();
                return;
            }

            // Refills only when the pool is empty and a cooldown was set and has passed.
            if (_availableVoiceLineIndices.Count == 0
                && _voiceLinePoolAvailableAt > 0f
                && Time.realtimeSinceStartup >= _voiceLinePoolAvailableAt)
            {
                ResetVoiceLinePool();
            }
        }

        private int SelectNextVoiceLineIndex()
        {
            int count = _availableVoiceLineIndices.Count;
            // Completed lines are removed from the pool, so the last one is usually absent; it is
            // present only after a refill.
            int lastIndex = _availableVoiceLineIndices.IndexOf(_lastCompletedVoiceLineIndex);
            if (count <= 1 || lastIndex < 0)
                return _availableVoiceLineIndices[Random.Range(0, count)];

            // Draws from all positions but one and shifts past the last line: pool [0,1,2,3] with
            // last 3 at position 3 gives 0 to 2, never 3.
            int pickIndex = Random.Range(0, count - 1);
            if (pickIndex >= lastIndex)
                pickIndex++;
            return _availableVoiceLineIndices[pickIndex];
        }

        private void DisableCompletedVoiceLine()
        {
            // Nothing to record when the finished line was already cleared by StopVoiceLine or an
            // error.
            if (_currentVoiceLineIndex < 0)
                return;

            _availableVoiceLineIndices.Remove(_currentVoiceLineIndex);
            // Recorded so the next pick, typically just after a refill, avoids an immediate
            // repeat.
            _lastCompletedVoiceLineIndex = _currentVoiceLineIndex;
            _currentVoiceLineIndex = -1;

            // The cooldown starts only when the last remaining line has played.
            if (_availableVoiceLineIndices.Count > 0)
                return;

            float minSeconds = Mathf.Min(_voiceLineCooldownMinSeconds, _voiceLineCooldownMaxSeconds);
            float maxSeconds = Mathf.Max(_voiceLineCooldownMinSeconds, _voiceLineCooldownMaxSeconds);
            // With the defaults 5 and 12, the pool refills between 5 and 12 real seconds later.
            _voiceLinePoolAvailableAt = Time.realtimeSinceStartup + Random.Range(minSeconds, maxSeconds);
        }

        /// <summary>
        /// Any auto decryption result starts or keeps the decrypt loop.
        /// </summary>
        private void OnAutoDecryptionResolved(LiveMessage _, IReadOnlyList<int> __, int ___) =>
            StartDecryptLoop();

        private void OnAutoGuessStep(LiveMessage _, int __, bool success)
        {
            // Successful auto steps are silent; failures play the error clip at 0.82 scale over
            // the loop on the sound effect source.
            if (success) return;
            EnsureUnlockClips();
            if (_unlockErrorClip != null)
                PlaySoundEffect(_unlockErrorClip, 0.82f);
        }

        /// <summary>
        /// The callback argument is not invoked here.
        /// </summary>
        private void OnAllSlotsDecrypted(System.Action _) => StopDecryptLoop();

        private void OnUnboxingStarted(UnboxInfo _) => StopDecryptLoop();

        private void OnChatGuessResolved(LiveMessage _, int __, bool success)
        {
            EnsureAudioSources();
            EnsureDecryptionClips();
            EnsureUnlockClips();

            // The loop stops so the check clip can take the unlock channel.
            StopDecryptLoop();
            if (_guessSoundRoutine != null)
                StopCoroutine(_guessSoundRoutine);
            // Without a check clip, a failed guess plays the error clip immediately instead of
            // after the check.
            if (_checkClip != null)
                PlayDecryptionClip(_checkClip);
            else if (!success && _unlockErrorClip != null)
                PlayDecryptionClip(_unlockErrorClip);
            // E.g. a failed guess with both clips: check, then error, then the loop resumes if the
            // round is still on.
            _guessSoundRoutine = StartCoroutine(PlayGuessSoundSequence(success));
        }

        private IEnumerator PlayGuessSoundSequence(bool success)
        {
            if (_checkClip != null)
            {
                // Waits for the check clip to end before the error clip.
                while (_unlockSource.isPlaying)
                    yield return null;
            }

            if (!success
                && _unlockErrorClip != null)
            {
                // Without a check clip the error clip was already started in OnChatGuessResolved.
                if (_checkClip != null)
                    PlayDecryptionClip(_unlockErrorClip);
                while (_unlockSource.isPlaying)
                    yield return null;
            }

            // Cleared before restarting, because StartDecryptLoop stops any routine still held in
            // this field.
            _guessSoundRoutine = null;
            TryRestartDecryptLoopIfNeeded();
        }

        private void TryRestartDecryptLoopIfNeeded()
        {
            if (_controller == null)
                return;
            // The loop resumes only in an active round that is neither awaiting its reveal
            // presentation nor unboxing.
            if (!_controller.RoundActive || _controller.AwaitingRevealPresentation || _controller.IsUnboxing)
                return;

            StartDecryptLoop();
        }

        private IEnumerator PlayDecryptionSuccessRoutine(System.Action onComplete)
        {
            StopDecryptLoop();
            // Lets a check or error clip finish before the success clip.
            while (_unlockSource != null && _unlockSource.isPlaying)
                yield return null;

            if (_decryptedClip != null)
            {
                PlayDecryptionClip(_decryptedClip);
                while (_unlockSource.isPlaying)
                    yield return null;
            }
            else
            {
                Debug.LogWarning("[Deciphering] 找不到破译成功音效 decrypted。", this);
            }

            _successSoundRoutine = null;
            // Invoked even when the decrypted clip is missing, so callers are not left waiting.
            onComplete?.Invoke();
        }

        private void PlayDecryptionClip(AudioClip clip)
        {
            // Loop is cleared first so a following clip never repeats, and Stop cuts off whatever
            // was playing on the channel.
            _unlockSource.loop = false;
            _unlockSource.Stop();
            _unlockSource.clip = clip;
            _unlockSource.Play();
        }

        private void OnVoiceLinePrepared(VideoPlayer player)
        {
            // Skips playback if StopVoiceLine cleared the flag while preparing.
            if (_voiceLineBusy)
                player.Play();
        }

        private void OnVoiceLineCompleted(VideoPlayer _)
        {
            // Counts the line as played, possibly starting the pool cooldown.
            DisableCompletedVoiceLine();
            _voiceLineBusy = false;
        }

        private void OnVoiceLineError(VideoPlayer _, string message)
        {
            _voiceLineBusy = false;
            // A failed line is not removed from the pool.
            _currentVoiceLineIndex = -1;
            Debug.LogWarning($"[Deciphering] 台词播放失败：{message}", this);
        }

        private static void ConfigureSource(AudioSource source, float volume)
        {
            source.playOnAwake = false;
            // Zero spatial blend makes every source play in 2D regardless of position.
            source.spatialBlend = 0f;
            source.volume = volume;
        }
    }
}

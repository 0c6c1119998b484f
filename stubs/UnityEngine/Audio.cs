// Stand-in for the Unity engine: audio. Nothing is heard; a source is playing for its clip's length after Play.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _startedAt;
        private float _pausedAfter = -1f;
        private bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        /// <summary>A null clip plays nothing; a looping clip plays until stopped.</summary>
        public bool isPlaying =>
            _playing && clip != null && (loop || Time.realtimeSinceStartup - _startedAt < clip.length);

        public void Play()
        {
            _playing = true;
            _pausedAfter = -1f;
            _startedAt = Time.realtimeSinceStartup;
        }

        public void Stop()
        {
            _playing = false;
            _pausedAfter = -1f;
        }

        public void Pause()
        {
            if (!isPlaying)
            {
                return;
            }

            _pausedAfter = Time.realtimeSinceStartup - _startedAt;
            _playing = false;
        }

        public void UnPause()
        {
            if (_pausedAfter < 0f)
            {
                return;
            }

            _startedAt = Time.realtimeSinceStartup - _pausedAfter;
            _pausedAfter = -1f;
            _playing = true;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }
}

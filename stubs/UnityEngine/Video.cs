// Stand-in for the Unity engine: video. Nothing is decoded (texture stays null): Prepare reports on the next frame
// whether the url's file exists, and Play reaches the loop point on the next frame (an error if the file is missing).
using System;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource
    {
        Url = 1
    }

    public enum VideoRenderMode
    {
        RenderTexture = 2,
        APIOnly = 4
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private int _request;

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public string url { get; set; }
        public VideoSource source { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public Texture texture => null;

        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
        }

        public void Prepare()
        {
            OnNextFrame(() => prepareCompleted?.Invoke(this));
        }

        public void Play()
        {
            OnNextFrame(() => loopPointReached?.Invoke(this));
        }

        /// <summary>Next frame: the event when the url's file exists, else errorReceived; a later request cancels it.</summary>
        private void OnNextFrame(Action whenFileExists)
        {
            var request = ++_request;
            var path = url;
            Engine.NextFrame(() =>
            {
                if (request != _request || IsDestroyed)
                {
                    return;
                }

                if (File.Exists(path))
                {
                    whenFileExists();
                }
                else
                {
                    errorReceived?.Invoke(this, "Cannot read file " + path);
                }
            });
        }

        public void Pause()
        {
            _request++;
        }

        public void Stop()
        {
            _request++;
        }
    }
}

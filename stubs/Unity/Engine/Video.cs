// Stand-in for the Unity engine: VideoPlayer. Nothing is decoded or shown: Prepare succeeds on the next frame when the url's
// file exists (else errorReceived is raised); play position follows the loop's clock.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoPlayer : Behaviour
    {
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event ErrorEventHandler errorReceived;

        double startedAt = -1, offset;
        bool paused;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool isPrepared { get; private set; }
        public bool isPlaying => startedAt >= 0 && !paused;
        AudioSource target;
        public void SetTargetAudioSource(ushort track, AudioSource s) => target = s;

        public double time
        {
            get => paused || startedAt < 0 ? offset : offset + (Time.unscaledTime - startedAt);
            set { offset = value; if (startedAt >= 0 && !paused) startedAt = Time.unscaledTime; }
        }

        public void Prepare()
        {
            // Only url is checked, as a local file path, whatever source holds; nothing is
            // decoded, and success only sets isPrepared, with no prepareCompleted event such as
            // Unity raises.
            EngineLoop.NextFrame(() =>
            {
                if (this == null) return;
                if (string.IsNullOrEmpty(url) || !File.Exists(url.StartsWith("file://") ? new Uri(url).LocalPath : url))
                    errorReceived?.Invoke(this, "Can't play movie [" + url + "]");
                else isPrepared = true;
            });
        }
        /// <summary>
        /// Starts the clock even when the player is not prepared, where Unity would prepare it
        /// first.
        /// </summary>
        public void Play()
        {
            if (isPlaying) return;
            if (paused) { paused = false; startedAt = Time.unscaledTime; return; }
            startedAt = Time.unscaledTime; offset = 0;
        }
        public void Pause() { if (isPlaying) { offset = time; paused = true; } }
        public void Stop() { startedAt = -1; offset = 0; paused = false; isPrepared = false; }
    }
}

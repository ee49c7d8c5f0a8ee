// Stand-in for the Unity engine (headless): audio (silent) and the video player (no decoding).
using System.IO;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {

        internal AudioSource() { }

        public float spatialBlend { internal get; set; }
        public float minDistance { internal get; set; } = 1f;
        public float maxDistance { internal get; set; } = 500f;

        /// <summary>
        /// Plays nothing here, while Unity plays the clip once, scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { APIOnly = 4 }
    public enum VideoSource { Url = 1 }
    public enum VideoAudioOutputMode { None = 0 }

    // Prepare succeeds for a file that exists (size and length unknown: 0) and reports an error otherwise.
    public sealed class VideoPlayer : Behaviour
    {
        internal VideoPlayer() { }

        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        public string url { internal get; set; }
        public VideoSource source { internal get; set; }
        public VideoRenderMode renderMode { internal get; set; }
        public VideoAudioOutputMode audioOutputMode { internal get; set; }
        public bool playOnAwake { internal get; set; } = true;
        public bool isLooping { internal get; set; }
        public bool skipOnDrop { internal get; set; } = true;
        public uint width { get; private set; }
        public uint height { get; private set; }
        public double length { get; private set; }
        public Texture texture { get; private set; }

        public void Prepare()
        {
            var path = url ?? "";
            if (path.StartsWith("file://")) path = path.Substring(7);
            if (!File.Exists(path)) { errorReceived?.Invoke(this, "Cannot read file " + url); return; }
            texture = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGB32);
            prepareCompleted?.Invoke(this);
        }

        /// <summary>
        /// Calls Prepare only when no texture exists yet. Unlike in Unity, no frames ever advance.
        /// </summary>
        public void Play() { if (texture == null) Prepare(); }
    }
}

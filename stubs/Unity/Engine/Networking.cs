// Stand-in for the Unity engine: UnityWebRequest for local files (file:// URLs or plain paths). The file is read when the
// request is sent; a missing file gives a ConnectionError. Audio clips get the length read from the Ogg/WAV header (no decoding).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>
        /// This constructor attaches a DownloadHandlerBuffer, unlike Unity's, which leaves
        /// downloadHandler null.
        /// </summary>
        public UnityWebRequest(string url) { this.url = url; downloadHandler = new DownloadHandlerBuffer(); }
        public static UnityWebRequest Get(string url) => new(url);

        /// <summary>
        /// The request completes synchronously before this returns, so isDone is already true;
        /// Unity runs it asynchronously and finishes on a later frame.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = LocalPath(url);
            // Any URL with a scheme other than file fails here with a ConnectionError and nothing
            // is fetched over the network, unlike Unity, which performs HTTP requests.
            if (path == null) Fail("Cannot connect to destination host");
            else if (!File.Exists(path)) Fail("Cannot connect to destination host: " + path);
            else
            {
                try { downloadHandler?.Receive(File.ReadAllBytes(path), path); result = Result.Success; }
                catch (Exception e) { Fail(e.Message); }
            }
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Complete();
            return op;
        }
        void Fail(string message) { result = Result.ConnectionError; error = message; }

        static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                var p = Uri.UnescapeDataString(url.Substring(5));
                while (p.StartsWith("//")) p = p.Substring(1);
                if (p.Length > 2 && p[0] == '/' && p[2] == ':') p = p.Substring(1);   // /C:/…
                return p;
            }
            return url.Contains("://") ? null : url;
        }
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; protected set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public bool isDone => data != null;
        internal virtual void Receive(byte[] bytes, string path) { data = bytes; }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        public AudioClip audioClip { get; private set; }
        public DownloadHandlerAudioClip(string url, AudioType type) { this.type = type; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        internal override void Receive(byte[] bytes, string path)
        {
            base.Receive(bytes, path);
            // The clip only carries a name and a length read from the header; no samples are
            // decoded, and the stored AudioType is never read, unlike Unity, which decodes the
            // audio.
            audioClip = AudioClip.Silent(Path.GetFileNameWithoutExtension(path), Duration(bytes));
        }
        /// <summary>Seconds, from an Ogg Vorbis stream's last granule position and rate, or a WAV header; 0 when unknown.</summary>
        static float Duration(byte[] b)
        {
            if (b.Length > 44 && b[0] == 'R' && b[1] == 'I' && b[8] == 'W')
            {
                int rate = BitConverter.ToInt32(b, 24), bytesPerSecond = BitConverter.ToInt32(b, 28);
                return rate > 0 && bytesPerSecond > 0 ? (b.Length - 44) / (float)bytesPerSecond : 0;
            }
            if (b.Length < 64 || b[0] != 'O' || b[1] != 'g' || b[2] != 'g' || b[3] != 'S') return 0;
            int id = IndexOf(b, "vorbis", 0);
            if (id < 0 || id + 15 > b.Length) return 0;
            int sampleRate = BitConverter.ToInt32(b, id + 11);
            for (int i = b.Length - 14; i >= 0; i--)
                if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S')
                    return sampleRate > 0 ? BitConverter.ToInt64(b, i + 6) / (float)sampleRate : 0;
            return 0;
        }
        static int IndexOf(byte[] b, string s, int from)
        {
            for (int i = from; i + s.Length <= b.Length; i++)
            {
                int k = 0; while (k < s.Length && b[i + k] == s[k]) k++;
                if (k == s.Length) return i;
            }
            return -1;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}

// Stand-in for the Unity engine: Debug (to standard output), Application (folders set by the start), PlayerPrefs (a file),
// Screen, QualitySettings, Cursor, Resources (TextAssets from a folder the start sets; other art is missing: null) and
// ScreenCapture (a blank PNG).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        public static bool isDebugBuild { get; set; } = true;
        static readonly object gate = new();
        static void Write(string prefix, object message) { lock (gate) Console.Out.WriteLine(prefix + (message?.ToString() ?? "Null")); }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        /// <summary>The exception and its stack, without the reflection frames of the loop's message calls.</summary>
        public static void LogException(Exception e) =>
            Write("Exception: ", string.Join("\n", e.ToString().Split('\n').Where(l => !l.Contains("System.Reflection.") && !l.Contains("InvokeStub_"))));
    }

    public static class Application
    {
        static string persistent, streaming, data;
        public static string persistentDataPath { get => Folder(ref persistent, "persistent"); set => persistent = value; }
        public static string streamingAssetsPath { get => streaming ??= Path.Combine(dataPath, "StreamingAssets"); set => streaming = value; }
        public static string dataPath { get => data ??= Path.Combine(AppContext.BaseDirectory, "Data"); set => data = value; }
        public static string version { get; set; } = "0.1";
        public static string buildGUID { get; set; } = "";
        /// <summary>Empty: no Unity Services project is linked in the stand-in.</summary>
        public static string cloudProjectId => "";
        /// <summary>
        /// Always false, whereas Unity reports true when the player was started in batch mode.
        /// </summary>
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool CanStreamedLevelBeLoaded(string name) => EngineLoop.builders.ContainsKey(name);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { PlayerPrefs.Save(); EngineLoop.QuitCode = exitCode; EngineLoop.QuitRequested = true; }
        static string Folder(ref string field, string name)
        {
            // Unless the start sets it, the folder lies under the system temp folder, not the
            // per-product user data folder that Unity uses.
            field ??= Path.Combine(Path.GetTempPath(), "UnityStandIn", name);
            Directory.CreateDirectory(field);
            return field;
        }
    }

    /// <summary>Kept in a text file (EngineLoop.PlayerPrefsFile, default persistentDataPath/PlayerPrefs.txt), written on each change.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string file;
        static Dictionary<string, object> Values
        {
            get
            {
                var path = EngineLoop.PlayerPrefsFile ?? Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
                if (values != null && path == file) return values;
                file = path; values = new();
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var p = line.Split('\t');
                        if (p.Length != 3) continue;
                        string key = Unescape(p[1]), v = Unescape(p[2]);
                        values[key] = p[0] switch
                        {
                            "i" => int.Parse(v, CultureInfo.InvariantCulture),
                            "f" => float.Parse(v, CultureInfo.InvariantCulture),
                            _ => v,
                        };
                    }
                return values;
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
                if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c); }
                else sb.Append(s[i]);
            return sb.ToString();
        }
        static void Set(string key, object v) { if (Values.TryGetValue(key, out var old) && old.Equals(v)) return; Values[key] = v; Save(); }
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
        public static void Save()
        {
            if (values == null) return;
            var sb = new StringBuilder();
            foreach (var kv in values)
            {
                string type = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(v)).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, sb.ToString());
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }
    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        static Resolution R(int w, int h) => new() { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution currentResolution => R(width, height);
        /// <summary>
        /// A fixed list of three 60 Hz sizes, whereas Unity lists the modes the connected display
        /// supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { R(1280, 720), R(1600, 900), R(1920, 1080) };
        /// <summary>
        /// The new size and mode take effect at once, so Screen.width and Screen.height change on
        /// the same line, whereas Unity applies a resolution change at the end of the current
        /// frame.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class QualitySettings
    {
        static int level = 2;
        public static string[] names => new[] { "Low", "Medium", "High" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, names.Length - 1);
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>TextAssets: the file path + .txt, .json, .bytes, .xml or .csv under EngineLoop.ResourcesFolder. Other assets are missing art: null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(TextAsset) || EngineLoop.ResourcesFolder == null) return null;
            foreach (var ext in new[] { ".txt", ".json", ".bytes", ".xml", ".csv" })
            {
                var file = Path.Combine(EngineLoop.ResourcesFolder, path + ext);
                if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) } as T;
            }
            return null;
        }
        /// <summary>
        /// Only a Mesh named after the file is returned; any other type gives null here, whereas
        /// Unity can also return other built-in assets, such as its default font.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Mesh) ? new Mesh { name = Path.GetFileNameWithoutExtension(path) } as T : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new List<T>(EngineLoop.Find<T>(true, true)).ToArray();
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn: writes a blank (black) PNG of Screen.width x Screen.height.</summary>
        public static void CaptureScreenshot(string filename)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(dir);
            // The file exists as soon as this returns, whereas Unity writes it later, after the
            // frame has been rendered.
            File.WriteAllBytes(filename, Png.Blank(Screen.width, Screen.height));
        }
    }

    static class Png
    {
        public static byte[] Blank(int w, int h)
        {
            var raw = new byte[(w * 3 + 1) * h];
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Fastest, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            Be(z, (b << 16) | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream(); Be(ihdr, (uint)w); Be(ihdr, (uint)h); ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray()); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            Be(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, body, 0); data.CopyTo(body, 4);
            s.Write(body, 0, body.Length);
            uint c = 0xFFFFFFFF;
            foreach (var x in body) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            Be(s, ~c);
        }
    }
}

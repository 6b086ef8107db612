// Stand-in for the Unity engine: assets (textures, fonts, meshes, materials, shaders, text, audio clips). They hold values
// and draw or sound nothing.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and the mip chain flag are ignored; every texture keeps one Color per pixel,
        /// whereas Unity stores the pixels in the format it is given.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[Math.Max(0, width * height)];
        }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4); for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; } return white; } }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Does nothing, because there is no GPU copy to update; Unity uploads the changed pixels
        /// here.
        /// </summary>
        public void Apply() { }
        /// <summary>Reads the size from a PNG or JPEG header; no pixels are decoded (nothing is drawn).</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P') { Resize(Be(data, 16), Be(data, 20)); return true; }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    int marker = data[i + 1], len = data[i + 2] << 8 | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3) { Resize(data[i + 7] << 8 | data[i + 8], data[i + 5] << 8 | data[i + 6]); return true; }
                    i += 2 + len;
                }
            }
            return false;
        }
        void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        static int Be(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.pixels = (Color[])pixels.Clone(); return t; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
    public class Mesh : Object { }
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        /// <summary>Any shader name is found (nothing is rendered).</summary>
        public static Shader Find(string name) => new() { name = name };
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; values = new(source.values); keywords = new(source.keywords); name = source.name; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string n, Color c) => values[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => values[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => values[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => values[id] = f;
        public void EnableKeyword(string k) => keywords.Add(k);
        internal override Object CloneAsset() => new Material(this);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new();
        public void Clear() => values.Clear();
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetColor(string n, Color c) => values[Shader.PropertyToID(n)] = c;
        public void SetFloat(int id, float f) => values[id] = f;
        public void SetFloat(string n, float f) => values[Shader.PropertyToID(n)] = f;
        public void SetTexture(int id, Texture t) => values[id] = t;
        public void SetVectorArray(int id, Vector4[] v) => values[id] = v.Clone();
        public void SetVectorArray(int id, List<Vector4> v) => values[id] = v.ToArray();
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        public TextAsset(byte[] bytes) { data = bytes ?? new byte[0]; }
        public byte[] bytes => data;
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public override string ToString() => text;
    }

    public enum AudioType { UNKNOWN, ACC, AIFF, MOD, MPEG, OGGVORBIS, S3M, WAV }
    public class AudioClip : Object
    {
        float[] samples = new float[0];
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 && channels > 0 ? samples.Length / (float)channels / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[Math.Max(0, lengthSamples * channels)], channels = channels, frequency = frequency };
        /// <summary>A clip of the given duration (the stand-in decodes no audio file).</summary>
        internal static AudioClip Silent(string name, float seconds) => Create(name, (int)(seconds * 44100), 1, 44100, false);
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            Array.Copy(data, 0, samples, Math.Min(samples.Length, offsetSamples * channels), Math.Max(0, Math.Min(data.Length, samples.Length - offsetSamples * channels)));
            return true;
        }
    }
}

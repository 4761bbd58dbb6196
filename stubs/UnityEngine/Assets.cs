// Stand-in for Unity's assets and platform: textures as pixel arrays (PNG decoded with the runtime's zlib),
// sprites, sprite renderers and cameras as plain state, fonts, audio clips and sources kept as state (no sound),
// Resources loading files from the Resources folder beside the program, PlayerPrefs in a local file,
// JsonUtility with Unity's field rules over System.Text.Json, scenes, Application and Screen. Renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public class Texture : Object
    {
        internal Color32[] pixels;
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Resize(int width, int height) { w = width; h = height; pixels = new Color32[width * height]; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) { Resize(width, height); }
        /// <summary>
        /// format and mipChain are ignored, so every texture keeps full RGBA pixels whatever format
        /// is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); Array.Fill(white.pixels, new Color32(255, 255, 255, 255)); }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color;
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
        public void SetPixels32(Color32[] colors) => Fill(colors.Length, i => colors[i]);
        public void SetPixels(Color[] colors) => Fill(colors.Length, i => colors[i]);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public Color[] GetPixels() => Array.ConvertAll(pixels, c => (Color)c);
        /// <summary>
        /// Does nothing. Unity uploads the pixels to the GPU here, but these pixels are read
        /// directly, so changes count even without Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        void Fill(int count, Func<int, Color32> at)
        {
            if (count != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < count; i++) pixels[i] = at(i);
        }

        /// <summary>Copies a block of the active RenderTexture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            // With no active RenderTexture nothing is copied, whereas Unity reads from the screen
            // in that case.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.w && sy < from.h && dx < w && dy < h) pixels[dy * w + dx] = from.pixels[sy * from.w + sx];
                }
        }

        /// <summary>Decodes PNG bytes (8-bit grey, RGB, palette, grey+alpha or RGBA; not interlaced) into this texture, rows bottom-up.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG is decoded, so JPG bytes, which Unity's LoadImage also accepts, give false
            // here.
            try { return Png(data); }
            catch (Exception) { return false; }
        }

        bool Png(byte[] b)
        {
            if (b == null || b.Length < 8 || b[0] != 0x89 || b[1] != (byte)'P') return false;
            int width = 0, height = 0, type = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= b.Length;)
            {
                int len = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
                string kind = Encoding.ASCII.GetString(b, p + 4, 4);
                int at = p + 8;
                if (kind == "IHDR")
                {
                    width = (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
                    height = (b[at + 4] << 24) | (b[at + 5] << 16) | (b[at + 6] << 8) | b[at + 7];
                    if (b[at + 8] != 8 || b[at + 12] != 0) return false;
                    type = b[at + 9];
                }
                else if (kind == "PLTE") palette = b[at..(at + len)];
                else if (kind == "tRNS") alpha = b[at..(at + len)];
                else if (kind == "IDAT") idat.Write(b, at, len);
                else if (kind == "IEND") break;
                p = at + len + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || width <= 0 || height <= 0) return false;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] data = raw.ToArray();
            int stride = width * channels;
            var prev = new byte[stride];
            var line = new byte[stride];
            Resize(width, height);
            for (int row = 0; row < height; row++)
            {
                int start = row * (stride + 1);
                byte filter = data[start];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, up = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int x = data[start + 1 + i];
                    line[i] = (byte)(filter switch
                    {
                        1 => x + a,
                        2 => x + up,
                        3 => x + (a + up) / 2,
                        4 => x + Paeth(a, up, c),
                        _ => x
                    });
                }
                for (int col = 0; col < width; col++)
                {
                    int i = col * channels;
                    Color32 px = type switch
                    {
                        0 => new Color32(line[i], line[i], line[i], 255),
                        2 => new Color32(line[i], line[i + 1], line[i + 2], 255),
                        3 => new Color32(palette[line[i] * 3], palette[line[i] * 3 + 1], palette[line[i] * 3 + 2],
                            alpha != null && line[i] < alpha.Length ? alpha[line[i]] : (byte)255),
                        4 => new Color32(line[i], line[i], line[i], line[i + 1]),
                        _ => new Color32(line[i], line[i + 1], line[i + 2], line[i + 3])
                    };
                    pixels[(height - 1 - row) * width + col] = px;
                }
                (prev, line) = (line, prev);
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Always a new texture with cleared pixels. Unity may instead hand back a pooled
            // texture that still holds old content.
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        /// <summary>Copies the source pixels into the target, scaled by nearest neighbour.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source's filterMode is ignored. Unlike Unity's Blit, this one leaves
            // RenderTexture.active unchanged.
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[(y * source.h / dest.h) * source.w + x * source.w / dest.w];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));

        /// <summary>pivot is given relative to the rectangle (0..1) and kept in pixels, as Unity does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: rect outside the texture");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Only the enabled flag and the object's activity count here. Unity's isVisible asks
        /// whether any camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Material : Object { }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Bounds bounds => sprite == null ? new Bounds(transform.position, Vector3.zero)
            : new Bounds(transform.position + sprite.bounds.center, sprite.bounds.size);
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Gives the first camera that EngineLoop.All lists, with no check for the MainCamera tag
        /// that Unity requires.
        /// </summary>
        public static Camera main => First(EngineLoop.All<Camera>(false));
        static Camera First(List<Camera> list) => list.Count > 0 ? list[0] : null;
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 1f);
        public float aspect => Screen.width / (float)Screen.height;

        /// <summary>Orthographic mapping: the screen's height spans 2 * orthographicSize world units around the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            // The mapping stays orthographic even when orthographic is false, and it ignores
            // rotation and the viewport rect, unlike Unity. With size 6 on a screen 720 pixels
            // high, one pixel is 1/60 of a unit.
            float unit = 2f * orthographicSize / Screen.height;
            var c = transform.position;
            return new Vector3(c.x + (p.x - Screen.width / 2f) * unit, c.y + (p.y - Screen.height / 2f) * unit, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            float unit = 2f * orthographicSize / Screen.height;
            var c = transform.position;
            return new Vector3((p.x - c.x) / unit + Screen.width / 2f, (p.y - c.y) / unit + Screen.height / 2f, p.z);
        }
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
        public int fontSize { get; private set; } = 16;
        /// <summary>
        /// Only the first name is kept and no system font is looked up. An empty list gives a font
        /// named Mono.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) =>
            new Font(fontNames.Length > 0 ? fontNames[0] : "Mono") { fontSize = size };
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Keeps what would play and for how long; produces no sound.</summary>
    public sealed class AudioSource : Behaviour
    {
        float endsAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioClip lastOneShot { get; private set; }
        public bool isPlaying => clip != null && endsAt >= 0f && (loop || Time.unscaledTime < endsAt);
        public void Play() => endsAt = Time.unscaledTime + (clip != null ? clip.length / Math.Max(0.01f, Math.Abs(pitch)) : 0f);
        public void Stop() => endsAt = -1f;
        float pausedLeft = -1f;
        public void Pause() { if (isPlaying) { pausedLeft = endsAt - Time.unscaledTime; endsAt = -1f; } }
        public void UnPause() { if (pausedLeft >= 0f) { endsAt = Time.unscaledTime + pausedLeft; pausedLeft = -1f; } }
        /// <summary>
        /// Only the last clip is remembered. volumeScale is ignored and isPlaying is not changed.
        /// </summary>
        public void PlayOneShot(AudioClip shot, float volumeScale = 1f) => lastOneShot = shot;
    }

    public class TextAsset : Object
    {
        readonly byte[] content;
        public TextAsset(string text) : this(Encoding.UTF8.GetBytes(text ?? "")) { }
        internal TextAsset(byte[] bytes) { content = bytes; }
        public byte[] bytes => content;
        public string text
        {
            get
            {
                int skip = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(content, skip, content.Length - skip);
            }
        }
    }

    /// <summary>Loads files from the Resources folder beside the program by path without extension.</summary>
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        public static string Root = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            if (loaded.TryGetValue((path, type), out var cached) && cached) return cached;
            string dir = Path.GetDirectoryName(Path.Combine(Root, path)), stem = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir))
            {
                if (Path.GetFileNameWithoutExtension(file) != stem) continue;
                Object asset = null;
                var bytes = File.ReadAllBytes(file);
                // With type Object the result is always a TextAsset of the raw bytes, even for an
                // image or sound, whereas Unity returns the asset's own type. Sprite and any other
                // type not handled here give null.
                if (type == typeof(TextAsset) || type == typeof(Object)) asset = new TextAsset(bytes);
                else if (type == typeof(Texture2D) || type == typeof(Texture))
                {
                    var tex = new Texture2D(2, 2);
                    if (tex.LoadImage(bytes)) asset = tex;
                }
                else if (type == typeof(AudioClip)) asset = Wav(bytes);
                if (asset == null) continue;
                asset.name = stem;
                return loaded[(path, type)] = asset;
            }
            return null;
        }

        /// <summary>16-bit PCM WAV into a clip; other formats are not read.</summary>
        static AudioClip Wav(byte[] b)
        {
            if (b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF") return null;
            int channels = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24), count = (b.Length - 44) / 2;
            var data = new float[count];
            for (int i = 0; i < count; i++) data[i] = BitConverter.ToInt16(b, 44 + i * 2) / 32768f;
            var clip = AudioClip.Create("wav", count / Math.Max(1, channels), channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static void UnloadAsset(Object asset)
        {
            foreach (var pair in new List<KeyValuePair<(string, Type), Object>>(loaded))
                if (ReferenceEquals(pair.Value, asset)) loaded.Remove(pair.Key);
        }

        /// <summary>
        /// Only Font is supplied, and every other type gives null.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)new Font(Path.GetFileNameWithoutExtension(path)) : null;
    }

    /// <summary>Preferences in one JSON file under the player's home (ALBEFEN_HOME or ~/.albefen), written on each change.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string File => Path.Combine(Unity.Services.Core.UnityServices.Home, "prefs.json");

        static Dictionary<string, JsonElement> All()
        {
            if (values == null)
                values = System.IO.File.Exists(File)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File))
                    : new Dictionary<string, JsonElement>();
            return values;
        }

        /// <summary>Forgets the cached values, so the file is read again (a new start of the program).</summary>
        public static void Reload() => values = null;

        static void Set(string key, object value)
        {
            All()[key] = JsonSerializer.SerializeToElement(value);
            Save();
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) =>
            All().TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            All().TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            All().TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static bool HasKey(string key) => All().ContainsKey(key);
        public static void DeleteKey(string key) { if (All().Remove(key)) Save(); }
        public static void DeleteAll() { All().Clear(); Save(); }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(All()));
        }
    }

    /// <summary>Unity's rules: public fields and [SerializeField] ones of [Serializable] types, arrays and List&lt;T&gt;;
    /// no properties or dictionaries; keys not in the text keep the object's defaults; malformed text throws ArgumentException.</summary>
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            var target = Activator.CreateInstance(type, true);
            Overwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite) => Overwrite(json, objectToOverwrite);

        static void Overwrite(string json, object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Fill(doc.RootElement, target);
            }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        yield return f;
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (IsList(t)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.Namespace == "UnityEngine" && t.IsValueType)
                || (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && !typeof(IDictionary).IsAssignableFrom(t));
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object Fill(JsonElement e, object target)
        {
            foreach (var f in Fields(target.GetType()))
                if (e.TryGetProperty(f.Name, out var v)) f.SetValue(target, Read(v, f.FieldType, f.GetValue(target)));
            return target;
        }

        static object Read(JsonElement v, Type t, object current)
        {
            try
            {
                if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
                if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
                if (t.IsEnum) return Enum.ToObject(t, v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString()) : v.GetInt64());
                if (t.IsPrimitive) return Convert.ChangeType(v.GetDouble(), t, System.Globalization.CultureInfo.InvariantCulture);
                if (t.IsArray || IsList(t))
                {
                    var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
                    if (v.ValueKind == JsonValueKind.Array)
                        foreach (var x in v.EnumerateArray()) list.Add(Read(x, item, null));
                    if (!t.IsArray) return list;
                    var array = Array.CreateInstance(item, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                if (v.ValueKind != JsonValueKind.Object) return current ?? Activator.CreateInstance(t, true);
                return Fill(v, current ?? Activator.CreateInstance(t, true));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException)
            {
                throw new ArgumentException("JSON value does not fit " + t.Name, ex);
            }
        }

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Write(w, obj, obj.GetType());
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        static void Write(Utf8JsonWriter w, object value, Type t)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (t == typeof(float)) { w.WriteNumberValue((float)value); return; }
            if (t == typeof(double)) { w.WriteNumberValue((double)value); return; }
            if (t.IsEnum || t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(value)); return; }
            if (t.IsArray || IsList(t))
            {
                var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null) foreach (var x in (IEnumerable)value) Write(w, x, item);
                w.WriteEndArray();
                return;
            }
            w.WriteStartObject();
            value ??= Activator.CreateInstance(t, true);
            foreach (var f in Fields(t))
            {
                w.WritePropertyName(f.Name);
                Write(w, f.GetValue(value), f.FieldType);
            }
            w.WriteEndObject();
        }
    }

    public static class Application
    {
        public static bool isMobilePlatform { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Points at the same folder as the player id and the preferences, not Unity's per-platform
        /// data folder.
        /// </summary>
        public static string persistentDataPath => Unity.Services.Core.UnityServices.Home;
        public static void Quit() => EngineLoop.QuitRequested = true;
    }

    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : numerator / (double)denominator; }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 1280x720 until SetResolution changes it. The fullscreen argument
        /// is ignored, dpi stays 96, the refresh rate stays 60 Hz, and safeArea always covers the
        /// whole screen.
        /// </summary>
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static float dpi => 96f;
        public static Resolution currentResolution =>
            new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }
}

namespace UnityEngine.Device
{
    public static class Application
    {
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(int buildIndex, string name) { this.buildIndex = buildIndex; this.name = name; }
        public int buildIndex { get; }
        public string name { get; }
    }

    /// <summary>One scene; loading it destroys the scene's objects and calls EngineLoop.SceneLoader to build it again.</summary>
    public static class SceneManager
    {
        static Scene active = new Scene(0, "Valley");
        public static Scene GetActiveScene() => active;
        public static void LoadScene(int buildIndex) => EngineLoop.RequestScene(buildIndex);
        /// <summary>
        /// The name stays "Valley" whatever index is loaded, while in Unity the name follows the
        /// loaded scene.
        /// </summary>
        internal static void SetActive(int buildIndex) => active = new Scene(buildIndex, active.name);
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : Component
    {
        public bool renderPostProcessing { get; set; } = true;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    /// <summary>
    /// This component holds settings only and never changes the camera's orthographicSize, which
    /// Unity's version adjusts to fit the reference resolution.
    /// </summary>
    public sealed class PixelPerfectCamera : Behaviour
    {
        public int assetsPPU { get; set; } = 16;
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;

        /// <summary>Snaps a world position to the grid of one asset pixel.</summary>
        public Vector3 RoundToPixel(Vector3 position)
        {
            float unit = 1f / Math.Max(1, assetsPPU);
            return new Vector3(Mathf.Round(position.x / unit) * unit, Mathf.Round(position.y / unit) * unit, position.z);
        }
    }
}

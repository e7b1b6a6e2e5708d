// Stand-in for the Unity engine: Resources and TextAsset (assets read from files under EngineLoop.DataPath).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        readonly byte[] data;

        internal TextAsset(string name, byte[] data)
        {
            this.name = name;
            this.data = data;
        }

        /// <summary>The file decoded as UTF-8 (a byte order mark is dropped).</summary>
        public string text => new StreamReader(new MemoryStream(data), Encoding.UTF8, true).ReadToEnd();
    }

    /// <summary>
    /// Load&lt;T&gt;(path) reads &lt;DataPath&gt;/&lt;path&gt;.&lt;extension&gt;: a TextAsset from
    /// .json, .txt or .bytes; an AudioClip from a PCM .wav; a Sprite from a .png (its size from the
    /// header, 100 pixels per unit, pivot in the middle); a Font or Shader from any file of that
    /// name. Null when there is none. The same file gives the same object until EngineLoop.Reset.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> cache = new Dictionary<(Type, string), Object>();

        public static T Load<T>(string path) where T : Object
        {
            var type = typeof(T);
            string file = Find(path, Extensions(type));
            if (file == null) return null;
            if (cache.TryGetValue((type, file), out var cached) && cached != null) return (T)cached;
            var asset = Read(type, Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file));
            if (asset != null) cache[(type, file)] = asset;
            return asset as T;
        }

        internal static void ClearCache() => cache.Clear();

        /// <summary>The file extensions each asset type is read from, in order of preference; null = any.</summary>
        static string[] Extensions(Type type)
        {
            if (type == typeof(TextAsset)) return new[] { ".json", ".txt", ".bytes" };
            if (type == typeof(AudioClip)) return new[] { ".wav" };
            if (type == typeof(Sprite)) return new[] { ".png" };
            return null;
        }

        static string Find(string path, string[] extensions)
        {
            string stem = Path.Combine(EngineLoop.DataPath, path);
            if (extensions != null) return extensions.Select(e => stem + e).FirstOrDefault(File.Exists);
            string dir = Path.GetDirectoryName(stem);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir, Path.GetFileName(stem) + ".*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        static Object Read(Type type, string name, byte[] data)
        {
            if (type == typeof(TextAsset)) return new TextAsset(name, data);
            if (type == typeof(AudioClip)) return WavReader.Load(name, data);
            if (type == typeof(Font)) return new Font(name);
            if (type == typeof(Shader)) return new Shader(name);
            if (type == typeof(Sprite)) return PngSprite(name, data);
            return null;
        }

        /// <summary>A sprite over a texture of the PNG's size (the pixels are not decoded); null if not a PNG.</summary>
        static Sprite PngSprite(string name, byte[] png)
        {
            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
            if (png.Length < 24 || !png.Take(4).SequenceEqual(signature)) return null;
            // IHDR comes first: big-endian width and height at bytes 16 and 20.
            int w = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
            int h = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, Vector4.zero);
            sprite.name = name;
            return sprite;
        }
    }
}

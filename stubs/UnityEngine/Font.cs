// Stand-in for the Unity engine: Font and CharacterInfo (plain fixed glyph metrics for printable ASCII).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Metrics of one glyph at one size, in pixels, and its corners in the font texture.</summary>
    public struct CharacterInfo
    {
        public int advance { get; internal set; }
        public int minX { get; internal set; }
        public int maxX { get; internal set; }
        public int minY { get; internal set; }
        public int maxY { get; internal set; }
        public Vector2 uvBottomLeft { get; internal set; }
        public Vector2 uvBottomRight { get; internal set; }
        public Vector2 uvTopLeft { get; internal set; }
        public Vector2 uvTopRight { get; internal set; }
    }

    /// <summary>
    /// A font with plain metrics instead of a typeface: printable ASCII only; capitals 0.625 of the
    /// size tall from the baseline; wide glyphs advance half the size, the narrow punctuation
    /// ".,:;!'|" and the space a quarter. Each glyph has its own cell of a 16x8 grid in the
    /// (blank) texture. As with a dynamic font, GetCharacterInfo only knows characters requested at
    /// that size.
    /// </summary>
    public sealed class Font : Object
    {
        const string Narrow = ".,:;!'|";
        readonly HashSet<(char, int)> requested = new HashSet<(char, int)>();

        internal Font(string name)
        {
            this.name = name;
            material = new Material(new Shader("Font Material")) { name = name, mainTexture = new Texture2D(1024, 512, TextureFormat.R8, false) { name = name } };
        }

        public Material material { get; }

        /// <summary>Raised when the font texture is rebuilt; the fixed grid never is.</summary>
        public static event Action<Font> textureRebuilt;

        public void RequestCharactersInTexture(string characters, int size)
        {
            foreach (char c in characters)
                if (c >= ' ' && c <= '~') requested.Add((c, size));
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = default;
            if (!requested.Contains((ch, size))) return false;
            bool wide = ch != ' ' && Narrow.IndexOf(ch) < 0;
            int advance = Mathf.RoundToInt(size * (wide ? 0.5f : 0.25f));
            int side = ch == ' ' ? 0 : Mathf.RoundToInt(size * 0.05f);
            int index = ch - ' ';
            float u0 = index % 16 / 16f, v1 = 1f - index / 16 / 8f;
            float u1 = u0 + 1f / 16f, v0 = v1 - 1f / 8f;
            info = new CharacterInfo
            {
                advance = advance,
                minX = side,
                maxX = ch == ' ' ? 0 : advance - side,
                minY = 0,
                maxY = ch == ' ' ? 0 : Mathf.RoundToInt(size * 0.625f),
                uvBottomLeft = new Vector2(u0, v0),
                uvBottomRight = new Vector2(u1, v0),
                uvTopLeft = new Vector2(u0, v1),
                uvTopRight = new Vector2(u1, v1)
            };
            return true;
        }
    }
}

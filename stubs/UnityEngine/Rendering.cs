// Stand-in for the Unity engine: renderers, materials, shaders, textures, sprites, GUI and 2D colliders (data holders; nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        R8 = 63
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
        Default = 7
    }

    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2
    }

    public enum SpriteTileMode
    {
        Continuous = 0
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }

    /// <summary>Shader property names to ids: the same name always gives the same id in a process.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        internal Shader(string name) { this.name = name; }

        /// <summary>A shader that could be loaded is taken as supported.</summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>Property values by id, set by name or id.</summary>
    public sealed class Material : Object
    {
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        readonly Dictionary<int, object> properties;
        readonly HashSet<string> keywords;
        readonly Shader shader;

        public Material(Shader shader)
        {
            // As in the engine, a material needs a shader.
            this.shader = shader ?? throw new System.ArgumentNullException(nameof(shader));
            properties = new Dictionary<int, object>();
            keywords = new HashSet<string>();
        }

        /// <summary>A copy of source's shader, properties and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            properties = new Dictionary<int, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
            name = source.name;
        }

        public Texture mainTexture
        {
            get => properties.TryGetValue(MainTexId, out var t) ? t as Texture : null;
            set => properties[MainTexId] = value;
        }

        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => properties[nameID] = value;
        public void SetVector(string name, Vector4 value) => properties[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
        public void SetTexture(string name, Texture value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    /// <summary>Per-renderer property values by id.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public void SetColor(int nameID, Color value) => properties[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Keeps the size, format and the last pixels or raw bytes given; uploads nothing.</summary>
    public sealed class Texture2D : Texture
    {
        readonly TextureFormat format;
        Color32[] pixels;
        byte[] rawData;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void LoadRawTextureData(byte[] data) => rawData = (byte[])data.Clone();

        /// <summary>No GPU here: nothing to upload.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        readonly RenderTextureFormat format;

        RenderTexture(int width, int height, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, format);

        /// <summary>Hands the texture back; there is no pool to keep here.</summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    /// <summary>Nothing is drawn: blits do nothing.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    /// <summary>A rectangle of a texture shown at pixelsPerUnit pixels per world unit around its pivot.</summary>
    public sealed class Sprite : Object
    {
        Texture2D texture;
        Rect rect;
        Vector2 pivot;
        float pixelsPerUnit;
        Vector4 border;

        Sprite() { }

        /// <summary>
        /// The sprite's extent in its own units. Rect offers only x and width here, so the height is
        /// the texture's (every sprite is made over its whole texture).
        /// </summary>
        public Bounds bounds
        {
            get
            {
                float w = rect.width / pixelsPerUnit, h = texture.height / pixelsPerUnit;
                return new Bounds(new Vector3((0.5f - pivot.x) * w, (0.5f - pivot.y) * h, 0f), new Vector3(w, h, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public SpriteTileMode tileMode { get; set; }
        public Vector2 size { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Immediate-mode GUI: nothing is drawn.</summary>
    public static class GUI
    {
        public static void Label(Rect position, string text) { }
    }

    /// <summary>A 2D physics shape; only its on/off switch here (no physics).</summary>
    public class Collider2D : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0
    }

    public enum LightProbeUsage
    {
        Off = 0
    }

    public enum ReflectionProbeUsage
    {
        Off = 0
    }
}

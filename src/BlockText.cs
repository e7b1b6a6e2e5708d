using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    /// <summary>
    /// Text drawn as quads - every letter is taken from the game's bold font (Rajdhani) atlas and
    /// emitted as one quad, with optional extruded layers or a drop shadow behind the face.
    /// Fully vertex-colored, with a per-instance tint and intensity.
    /// </summary>
    public sealed class BlockText : MonoBehaviour
    {
        public enum Align { Left, Center, Right }

        /// <summary>Rasterization size of the source glyphs - bigger is crisper when scaled down.</summary>
        static int FontPx = 112;

        // Shared across every BlockText instance so they batch (same texture and material).
        static Font font;
        /// <summary>
        /// Two shared materials only: alpha-blended and additive. Every instance uses one of them
        /// so draws can batch.
        /// </summary>
        static Material textAlpha, textAdd;
        /// <summary>All live BlockText instances (pruned lazily) — for bulk refresh on atlas rebuild.</summary>
        static readonly List<BlockText> all = new List<BlockText>();
        /// <summary>
        /// Pixel height of 'H' at FontPx; this maps font units to the world cap height. It is kept
        /// at 1 or more so it is never a divisor of zero.
        /// </summary>
        static float capPx = 70f;

        /// <summary>Re-rasterize every text at the new pixel size (settings slider, live preview).</summary>
        public static int RasterPx
        {
            get { return FontPx; }
            set
            {
                // Clamped to 32..512; an unchanged value returns before any glyph work.
                value = Mathf.Clamp(value, 32, 512);
                if (value == FontPx) return;
                FontPx = value;
                // Before the first Create there is nothing to re-rasterize; the new size is picked
                // up when EnsureFont runs.
                if (font == null) return;
                font.RequestCharactersInTexture("H|", FontPx);
                CharacterInfo hi;
                if (font.GetCharacterInfo('H', out hi, FontPx)) capPx = Mathf.Max(1f, hi.maxY);
                // Walks backwards so removing destroyed entries does not skip the next one.
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    if (all[i] == null) { all.RemoveAt(i); continue; }
                    all[i].Refresh();
                }
                // Refresh can queue further refreshes through the atlas rebuild callback, so those
                // are drained now and the slider preview updates in the same frame.
                FlushPending();
            }
        }

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        public float Cell = 0.1f;           // world size of one "pixel" cell of letter height
        public Align Alignment = Align.Center;
        public Color Top = Color.white, Bottom = Color.white; // vertical gradient (big rolling titles)
        public Color ShadowColor = new Color(0, 0, 0, 0.55f);
        public float ShadowCells = 0.45f;   // drop shadow offset in cells (0 = none)
        public float Tracking = 1f;        // letter spacing in cells
        public int Extrude;                  // thickness layers drawn behind the face (0 = flat)
        public float Gap;                    // world gap between extrusion layers
        public string Text { get; private set; } = "";

        MeshFilter filter;
        MeshRenderer meshRenderer;
        Mesh mesh;

        Color tint = Color.white;
        /// <summary>
        /// -1 is outside any real intensity, so the first SetIntensity always uploads the block.
        /// </summary>
        float intensity = -1f;            // gate → the first Set always writes the block
        MaterialPropertyBlock block;

        /// <summary>Per-instance tint, uploaded through the property block.</summary>
        public void SetTint(Color c)
        {
            // Gate: Tint setter runs a per-frame fade/pulse. Only upload when the color
            // actually changes — static title colors upload exactly once.
            if (c == tint) return;
            tint = c;
            block.SetColor(ColorId, c);
            meshRenderer.SetPropertyBlock(block);
        }

        /// <summary>Shader `_Intensity` exposure — >1 drives HDR bloom.</summary>
        public void SetIntensity(float v)
        {
            if (Mathf.Approximately(v, intensity)) return;   // no change -> skip the block upload
            intensity = v;
            block.SetFloat(IntensityId, v);
            // The tint is uploaded again because SetPropertyBlock replaces the renderer's whole
            // block, and a block that never had _Color set would lose it.
            block.SetColor(ColorId, tint);
            meshRenderer.SetPropertyBlock(block);
        }
        /// <summary>
        /// Seven cells make up the nominal cap height; with Cell 0.1 that is 0.7 world units.
        /// </summary>
        public float Height { get { return Cell * 7f; } }      // nominal cap height in world units
        public MeshRenderer Renderer { get { return meshRenderer; } }

        static void EnsureFont()
        {
            if (font != null) return;
            font = Resources.Load<Font>("Fonts/Rajdhani-Bold");
            font.RequestCharactersInTexture(
                "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789%!?.,:;-+/()[]<>|'\"#=_^&@ ",
                FontPx);

            // Shared materials — one alpha + one additive instance used by ALL
            // BlockText objects, so they keep batching.
            var shader = Resources.Load<Shader>("Shaders/RenroviaText");
            var mat = new Material(shader);
            mat.name = "Renrovia Text"; mat.mainTexture = font.material.mainTexture;
            textAlpha = mat;
            var add = new Material(shader);
            add.name = "Renrovia Text Add"; add.mainTexture = font.material.mainTexture;
            textAdd = add;
            // Blend factors use UnityEngine.Rendering.BlendMode numbering: 5 is SrcAlpha and 1 is
            // One, which gives additive blending that still fades with alpha.
            textAdd.SetFloat("_SrcBlend", 5f);   // SrcAlpha — fade-in uses alpha
            textAdd.SetFloat("_DstBlend", 1f);   // One
            textAdd.SetFloat("_Intensity", 1.6f);

            font.RequestCharactersInTexture("H|", FontPx);
            CharacterInfo hi;
            if (font.GetCharacterInfo('H', out hi, FontPx)) capPx = Mathf.Max(1f, hi.maxY);
            // Requesting new characters can rebuild the font atlas and move every glyph's UVs, so
            // instances must know when it changes.
            Font.textureRebuilt += OnRebuilt;
        }

        static void OnRebuilt(Font f)
        {
            if (f != font) return;
            textAlpha.mainTexture = font.material.mainTexture;
            textAdd.mainTexture = font.material.mainTexture;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (all[i] == null) { all.RemoveAt(i); continue; }
                // Clearing built makes the next Set rebuild even when the text is the same.
                all[i].built = null;           // UVs changed with the atlas — rebuild meshes
                // Only a flag is set here, because refreshing inside the callback would request
                // characters again and could trigger more rebuilds.
                all[i].pendingRefresh = true;  // RequestCharactersInTexture on every text = storm
            }
            // No forced FlushPending here: each live instance refreshes in its own LateUpdate.
        }

        /// <summary>Process queued refreshes now, repeating while refreshing queues more
        /// (at most four passes).</summary>
        public static void FlushPending()
        {
            // At most four passes, which bounds the loop if every refresh keeps queuing another
            // one.
            for (int pass = 0; pass < 4; pass++)
            {
                bool work = false;
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    var b = all[i];
                    if (b == null) { all.RemoveAt(i); continue; }
                    if (!b.pendingRefresh) continue;
                    b.pendingRefresh = false;
                    b.Refresh();
                    work = true;
                }
                if (!work) return;
            }
        }

        void LateUpdate()
        {
            // A queued refresh runs once per frame.
            if (pendingRefresh) { pendingRefresh = false; Refresh(); }
        }
        void OnDestroy()
        {
            all.Remove(this);
            if (mesh != null)
            {
                // Destroy is deferred and only valid in play mode; in the editor the mesh has to
                // go immediately or it leaks.
                if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
            }
        }

        public static BlockText Create(Transform parent, string name, float cell, int order, Material material = null)
        {
            EnsureFont();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var bt = go.AddComponent<BlockText>();
            bt.Cell = cell;
            bt.filter = go.AddComponent<MeshFilter>();
            bt.meshRenderer = go.AddComponent<MeshRenderer>();
            // Any additive Gfx material selects the shared additive text material; the passed
            // material is never assigned itself.
            bool additive = material != null && (material == Gfx.Add || material == Gfx.AddHot);
            bt.meshRenderer.sharedMaterial = additive ? textAdd : textAlpha;  // ONE shared instance
            bt.meshRenderer.sortingOrder = order;
            bt.mesh = new Mesh { name = name };
            // Marked dynamic because readouts rebuild it often.
            bt.mesh.MarkDynamic();
            bt.filter.sharedMesh = bt.mesh;
            bt.block = new MaterialPropertyBlock();
            all.Add(bt);
            return bt;
        }

        /// <summary>Vertical gradient for text (e.g. warm→cool title). Re-baked only on change.</summary>
        public BlockText Colors(Color top, Color bottom)
        {
            Top = top; Bottom = bottom;
            if (built == null) Set(Text);   // not built yet — builds with the new colors
            else Recolor(false);            // rebuild only the per-vertex colors
            return this;
        }

        // ---- layout ------------------------------------------------------
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Color32> cols = new List<Color32>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> tris = new List<int>();
        readonly List<float> vGrad = new List<float>();
        readonly List<short> vLayer = new List<short>();      // -1 = shadow, 0 = face, 1.. = extrusion
        Color32 appliedTop, appliedBottom, appliedShadow;
        bool colorsApplied;
        bool pendingRefresh;

        /// <summary>Layout width of the current text, computed on rebuild.</summary>
        public float Width { get; private set; }

        public void Set(string text)
        {
            if (text == null) text = "";
            // Identical text returns before any rebuild. Refresh clears built to get past this
            // check.
            if (text == built) return;
            built = text;
            Text = text;
            Rebuild();
        }

        /// <summary>Force a re-bake even when the text string is unchanged.</summary>
        public void Refresh()
        {
            built = null;
            Set(Text);
        }

        /// <summary>Last text whose mesh has been generated.</summary>
        string built;

        void Rebuild()
        {
            // Text is drawn in upper case only; the preloaded glyph set holds capitals, digits and
            // punctuation.
            string s = Text.ToUpperInvariant();
            font.RequestCharactersInTexture(s + "|", FontPx);         // '|' = solid glyph for decorations
            // Scales the glyph so 'H' fills 92% of Height. For example, with Cell 0.1 and capPx
            // 70, k = 0.7 × 0.92 / 70 ≈ 0.0092 world units per font pixel.
            float k = Height * 0.92f / capPx;              // font units → world units
            // Tracking 1 gives a gap of a quarter cell; each extra unit adds 1.4 cells.
            float track = (Tracking - 1f) * Cell * 1.4f + Cell * 0.25f;

            float total = 0f;
            // Tracking is added between characters only, so there is none after the last one and
            // alignment stays centred.
            for (int i = 0; i < s.Length; i++) total += Advance(s[i], k) + (i < s.Length - 1 ? track : 0);
            Width = Mathf.Max(0f, total);

            float x0 = Alignment == Align.Left ? 0f : Alignment == Align.Center ? -Width * 0.5f : -Width;
            // The baseline is shifted down half a cap height so the caps are centred vertically on
            // the origin.
            float baseline = -capPx * k * 0.5f;

            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear(); vGrad.Clear(); vLayer.Clear();
            // Back-to-front: extrusion deepest-first (or the shadow), then the face - so the
            // alpha-blended glyphs composite correctly.
            for (int d = Extrude > 0 ? Extrude : (ShadowCells > 0 ? 1 : 0); d >= 1; d--)
            {
                float depth = Extrude > 0 ? d * Cell * 0.28f : ShadowCells * Cell;
                // Each layer shifts right by half its depth and down by its full depth.
                Emit(s, x0 + depth * 0.5f, baseline - depth, k, track, (short)(Extrude > 0 ? d : -1));
            }
            Emit(s, x0, baseline, k, track, 0);
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            Recolor(true);
        }

        Color LayerColor(short layer, float g)
        {
            if (layer == 0) return Color.LerpUnclamped(Bottom, Top, g);
            if (layer < 0) return ShadowColor;
            // Layer 1 sits nearest to half-bright Bottom, and the deepest layer reaches
            // ShadowColor.
            float dd = (float)layer / Mathf.Max(1, Extrude);          // darker deeper into the side
            var c = Color.Lerp(Bottom * 0.5f, ShadowColor, dd);
            c.a = 0.9f;
            return c;
        }

        void Recolor(bool force)
        {
            // Top/Bottom/ShadowColor are mutable public fields — write them and BlockText
            // follows next time it refreshes (colors are per-vertex, not shader params).
            // Most refreshes change nothing (timers, readouts) — skip the color machinery.
            var t32 = (Color32)Top; var b32 = (Color32)Bottom; var s32 = (Color32)ShadowColor;
            // Compares Color32 values, so colour changes too small to alter a byte do not count as
            // changes.
            if (!force && colorsApplied && Same(t32, appliedTop) && Same(b32, appliedBottom) && Same(s32, appliedShadow)) return;
            appliedTop = t32; appliedBottom = b32; appliedShadow = s32; colorsApplied = true;
            cols.Clear();
            for (int i = 0; i < vGrad.Count; i++) cols.Add(LayerColor(vLayer[i], vGrad[i]));
            mesh.SetColors(cols);
        }

        static bool Same(Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        float Advance(char ch, float k)
        {
            // '*' is a drawn diamond rather than a glyph; its advance must match the one in Emit
            // or the Width used for alignment is wrong.
            if (ch == '*') return Height * 0.75f;                 // set decoration
            CharacterInfo info;
            if (font.GetCharacterInfo(ch, out info, FontPx)) return info.advance * k;
            // Characters missing from the font still take half a cap height of space, the same as
            // in Emit.
            return Height * 0.5f;
        }

        void AddVertex(Vector3 p, Vector2 uv, float g, short layer)
        {
            verts.Add(p); uvs.Add(uv); vGrad.Add(g); vLayer.Add(layer);
        }

        void Emit(string s, float x, float baseline, float k, float track, short layer)
        {
            // Gradient runs over the cap band only, not the descender.
            float bandLo = baseline, bandHi = baseline + capPx * k;
            // Values outside the cap band clamp to 0 or 1, so descenders take the Bottom colour.
            float G(float y) { return Mathf.InverseLerp(bandLo, bandHi, y); }
            CharacterInfo probe;
            font.GetCharacterInfo('|', out probe, FontPx);
            // Samples the centre of the '|' glyph, which gives a solid texel for untextured
            // shapes.
            var uvCap = (probe.uvBottomLeft + probe.uvTopRight) * 0.5f; // solid glyph for set decoration
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '*')
                {
                    float sz = Height * 0.3f;                           // diamond
                    float mx = x + Height * 0.32f, my = baseline + capPx * k * 0.5f;
                    int v0 = verts.Count;
                    AddVertex(new Vector3(mx, my - sz), uvCap, G(my - sz), layer);
                    AddVertex(new Vector3(mx - sz * 0.8f, my), uvCap, G(my), layer);
                    AddVertex(new Vector3(mx, my + sz), uvCap, G(my + sz), layer);
                    AddVertex(new Vector3(mx + sz * 0.8f, my), uvCap, G(my), layer);
                    tris.Add(v0); tris.Add(v0 + 1); tris.Add(v0 + 2); tris.Add(v0); tris.Add(v0 + 2); tris.Add(v0 + 3);
                    x += Advance(ch, k) + track;
                    continue;
                }
                CharacterInfo info;
                // A missing glyph leaves a gap but draws no quad.
                if (!font.GetCharacterInfo(ch, out info, FontPx)) { x += Height * 0.5f + track; continue; }
                // A space only advances; it emits no quad.
                if (ch != ' ')
                {
                    float x0 = x + info.minX * k, x1 = x + info.maxX * k;
                    float y0 = baseline + info.minY * k, y1 = baseline + info.maxY * k;
                    int v0 = verts.Count;
                    AddVertex(new Vector3(x0, y0), info.uvBottomLeft, G(y0), layer);
                    AddVertex(new Vector3(x0, y1), info.uvTopLeft, G(y1), layer);
                    AddVertex(new Vector3(x1, y1), info.uvTopRight, G(y1), layer);
                    AddVertex(new Vector3(x1, y0), info.uvBottomRight, G(y0), layer);
                    tris.Add(v0); tris.Add(v0 + 1); tris.Add(v0 + 2); tris.Add(v0); tris.Add(v0 + 2); tris.Add(v0 + 3);
                }
                x += info.advance * k + track;
            }
        }
    }
}

/*
 * Applies bloom, chromatic aberration, vignette, flash, saturation, fade and duotone to the camera
 * image each frame. OnRenderImage copies the public fields into the material, some scaled by
 * GameSettings, then allocates up to five temporary targets, each half the size of the one before.
 * Pass 0 filters the source into the first target, pass 1 shrinks it down the chain, and pass 2
 * adds it back up. Finally pass 3 (with aberration) or pass 4 blends the source with the bloom
 * into the destination. The temporaries are requested and released within each call; without a
 * usable material, when disabled, or when the source is too small, the source is copied through
 * unchanged.
 */
using UnityEngine;

namespace Renrovia
{
    /// <summary>
    /// Full-screen post effect on the camera using Gfx.PostShader: threshold
    /// bloom over a chain of half-size passes, chromatic aberration, vignette,
    /// flash, saturation, fade and duotone. Releases its material and render
    /// textures when destroyed.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(Camera))]
    public sealed class PostFX : MonoBehaviour
    {
        public float Threshold = 0.82f;   // bloom cutoff
        public float Knee = 0.45f;
        public float BloomIntensity = 0.9f;
        public float Chromatic;           // chromatic aberration, clamped to [0,0.2]
        public float Vignette = 0.45f;
        public float Flash;               // [0,1] additive flash of FlashColor
        public Color FlashColor = Color.white;
        public float Saturation = 1.08f;
        public float Fade;                // 0 = none, 1 = black
        public bool Enabled = true;

        public float Duotone = 0f;        // 0 = off, 1 = full 2-tone monochrome (off by default)
        public Color DuoDark = Color.black;      // used when Duotone > 0
        public Color DuoLight = Color.white;     // used when Duotone > 0

        /// <summary>
        /// Created on first use from Gfx.PostShader, with flags that hide it and keep it out of
        /// saved scenes.
        /// </summary>
        Material mat;
        const int Levels = 5;
        /// <summary>
        /// Holds temporaries only for the span of one OnRenderImage call; ReleaseMips returns them
        /// and sets the entries to null.
        /// </summary>
        readonly RenderTexture[] mips = new RenderTexture[Levels];
        RenderTextureFormat bloomFormat;
        /// <summary>
        /// The bloom texture format is chosen only once, on the first processed frame.
        /// </summary>
        bool formatChecked;

        static readonly int ThresholdId = Shader.PropertyToID("_Threshold");
        static readonly int KneeId = Shader.PropertyToID("_Knee");
        static readonly int BloomId = Shader.PropertyToID("_BloomIntensity");
        static readonly int BloomTexId = Shader.PropertyToID("_BloomTex");
        static readonly int CaId = Shader.PropertyToID("_CA");
        static readonly int VigId = Shader.PropertyToID("_Vignette");
        static readonly int FlashId = Shader.PropertyToID("_Flash");
        static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");
        static readonly int SatId = Shader.PropertyToID("_Saturation");
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static readonly int DuoId = Shader.PropertyToID("_Duo");
        static readonly int DuoDarkId = Shader.PropertyToID("_DuoDark");
        static readonly int DuoLightId = Shader.PropertyToID("_DuoLight");

        void EnsureMaterial()
        {
            // If the shader is missing or not supported, mat stays null and OnRenderImage copies
            // the source straight through.
            if (mat == null && Gfx.PostShader != null && Gfx.PostShader.isSupported)
            {
                mat = new Material(Gfx.PostShader) { hideFlags = HideFlags.HideAndDontSave };
            }
        }

        void OnDestroy()
        {
            ReleaseMips();
            if (mat != null)
            {
                // Uses Destroy in play mode and DestroyImmediate in edit mode, where this
                // component also runs because of ExecuteAlways.
                if (Application.isPlaying) Destroy(mat); else DestroyImmediate(mat);
                mat = null;
            }
        }

        void ReleaseMips()
        {
            for (int i = 0; i < Levels; ++i)
            {
                if (mips[i] != null) RenderTexture.ReleaseTemporary(mips[i]);
                mips[i] = null;
            }
        }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            EnsureMaterial();
            if (mat == null || !Enabled)
            {
                Graphics.Blit(src, dst);
                return;
            }
            if (!formatChecked)
            {
                formatChecked = true;
                // Prefers half-float so values above 1 survive through the bloom chain, then falls
                // back to ARGB32, then to the default format.
                bloomFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                    ? RenderTextureFormat.ARGBHalf
                    : (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32)
                        ? RenderTextureFormat.ARGB32 : RenderTextureFormat.Default);
            }

            float flash = Mathf.Clamp01(Flash) * GameSettings.FlashScale;
            float ca = Mathf.Clamp(Chromatic, 0f, 0.2f) * GameSettings.ChromaScale;
            mat.SetFloat(ThresholdId, Threshold);
            // Keeps the knee above zero even when the field is set to 0 or below.
            mat.SetFloat(KneeId, Mathf.Max(0.001f, Knee));
            mat.SetFloat(BloomId, BloomIntensity);
            mat.SetFloat(CaId, ca);
            mat.SetFloat(VigId, Vignette);
            mat.SetFloat(FlashId, flash);
            mat.SetColor(FlashColorId, FlashColor);
            mat.SetFloat(SatId, Saturation);
            mat.SetFloat(FadeId, Mathf.Clamp01(Fade));
            mat.SetFloat(DuoId, Mathf.Clamp01(Duotone));
            mat.SetColor(DuoDarkId, DuoDark);
            mat.SetColor(DuoLightId, DuoLight);

            // Example: a 1920×1080 source gives 960×540, 480×270, 240×135, 120×67 and 60×33, so
            // all five levels; a 12×12 source gives one 6×6 level and then stops at 3×3.
            int w = src.width / 2, h = src.height / 2;
            int levels = 0;
            for (int i = 0; i < Levels; ++i)
            {
                if (w < 4 || h < 4) break;
                mips[i] = RenderTexture.GetTemporary(w, h, 0, bloomFormat);
                mips[i].filterMode = FilterMode.Bilinear;
                w /= 2; h /= 2;
                levels++;
            }
            // A source under 8 pixels on either side leaves no level, so it gets no effects.
            if (levels == 0)
            {
                Graphics.Blit(src, dst);
                return;
            }

            Graphics.Blit(src, mips[0], mat, 0);                 // prefilter
            for (int i = 1; i < levels; ++i)
            {
                Graphics.Blit(mips[i - 1], mips[i], mat, 1);      // down
            }
            for (int i = levels - 1; i > 0; --i)
            {
                // Each pass writes into the next larger target, so the full bloom ends up in
                // mips[0].
                Graphics.Blit(mips[i], mips[i - 1], mat, 2);      // up
            }
            mat.SetTexture(BloomTexId, mips[0]);
            Graphics.Blit(src, dst, mat, ca > 0.0001f ? 3 : 4);   // composite
            // Released every frame, so the next frame's targets follow the source size even if it
            // changes.
            ReleaseMips();
        }
    }
}

using UnityEngine;
using UnityEngine.Rendering;

namespace Renrovia
{
    // FX pool: up to 3000 particles on two draw calls, fixed count.
    // Additive vs normal-alpha layers keep their own sort stacks.
    // Main thread, no GC; buffers re-filled each frame.
    public sealed class Fx : MonoBehaviour
    {
        private const int Max = 3000;

        /// <summary>
        /// Live particles sit packed in slots 0 to count-1. Tick removes a dead one by moving the
        /// last live particle into its slot, so the order changes.
        /// </summary>
        private readonly P[] ps = new P[Max];
        private int count;

        public static Fx I;

        // Global particle pace (scales the unscaled frame time).
        public static float TimeScale = 1f;

        /// <summary>
        /// Sums the scaled time and sets the phase of the curl flow field, so that field keeps
        /// moving even where particles stand still.
        /// </summary>
        private float flowT;

        public static Fx Create(Transform parent)
        {
            GameObject go = new GameObject("Fx");
            go.transform.SetParent(parent, false);
            Fx fx = go.AddComponent<Fx>();
            I = fx;
            fx.Build();
            return fx;
        }

        private sealed class Layer
        {
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public Material Mat;
            public Vtx[] V;
            public int Live;
        }

        private Layer add;    // additive FX stack
        private Layer alpha;  // normal-alpha debris/spheres

        /// <summary>
        /// Describes one interleaved stream of 24 bytes per vertex (12 position, 4 colour, 8 UV).
        /// Its field order must match the Vtx struct.
        /// </summary>
        private static readonly VertexAttributeDescriptor[] Layout =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 0),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 0)
        };

        /// <summary>
        /// Bounds are never recalculated (see Quiet), so a box this large keeps culling from hiding
        /// a mesh wherever the particles go.
        /// </summary>
        private static readonly Bounds Huge =
            new Bounds(Vector3.zero, Vector3.one * 100000f);

        private const MeshUpdateFlags Quiet =
            MeshUpdateFlags.DontRecalculateBounds
            | MeshUpdateFlags.DontValidateIndices
            | MeshUpdateFlags.DontResetBoneBounds
            | MeshUpdateFlags.DontNotifyMeshUsers;

        private void Build()
        {
            // Particle i owns vertices 4i to 4i+3, drawn as triangles (0,1,2) and (0,2,3). For i=2
            // that gives 8,9,10,8,10,11. The highest index is 11999, which fits in UInt16.
            ushort[] idx = new ushort[Max * 6];
            for (int i = 0; i < Max; i++)
            {
                int q = i * 4, b = i * 6;
                idx[b] = (ushort)q; idx[b + 1] = (ushort)(q + 1);
                idx[b + 2] = (ushort)(q + 2); idx[b + 3] = (ushort)q;
                idx[b + 4] = (ushort)(q + 2); idx[b + 5] = (ushort)(q + 3);
            }
            // Sorting order 40 against 39 draws the additive layer over the alpha layer.
            add = MakeLayer("Fx additive", Gfx.AddHot, 40, idx);
            alpha = MakeLayer("Fx alpha", Gfx.Alpha, 39, idx);
        }

        private Layer MakeLayer(string name, Material baseMat, int order, ushort[] idx)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Mesh m = new Mesh { name = name };
            m.MarkDynamic();
            m.SetVertexBufferParams(Max * 4, Layout);
            m.SetIndexBufferParams(Max * 6, IndexFormat.UInt16);
            m.SetIndexBufferData(idx, 0, 0, idx.Length, Quiet);
            m.subMeshCount = 1;
            // The submesh starts with zero indices, so nothing draws before the first Flush.
            var sd = new SubMeshDescriptor(0, 0) { bounds = Huge };
            m.SetSubMesh(0, sd, Quiet);
            m.bounds = Huge;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // A copy of the material, so setting its atlas texture leaves the base material
            // unchanged. OnDestroy frees the copy.
            Material mat = new Material(baseMat);
            mat.mainTexture = Gfx.ParticleAtlas;
            mr.sharedMaterial = mat;
            mr.sortingOrder = order;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.enabled = false;
            return new Layer { Mesh = m, Renderer = mr, Mat = mat, V = new Vtx[Max * 4] };
        }

        // The layers' meshes and material copies belong to this pool alone, so they go with it.
        private void OnDestroy()
        {
            foreach (Layer l in new[] { add, alpha })
                if (l != null) { Destroy(l.Mesh); Destroy(l.Mat); }
        }

        // Kills everything.
        public static void Clear()
        {
            // Only resets the count. The meshes keep their last quads until the next Tick, whose
            // Flush with zero particles turns the renderers off.
            if (I != null) I.count = 0;
        }

        // Live particle count.
        public static int Count { get { return I != null ? I.count : 0; } }

        /// <summary>
        /// Life counts up from 0 to MaxLife. Size0 and Size1 are full quad widths, which Tick
        /// halves. Shape picks an atlas column.
        /// </summary>
        private struct P
        {
            public Vector2 Pos, Vel;
            public float Life, MaxLife;
            public float Size0, Size1;
            public float Rot, RotVel;
            public float Drag, Grav;
            public Color C0, C1;
            public byte Shape;
            public bool Stretch;
            public bool Additive;
            public bool Curl;
        }

        public static void Emit(Vector2 pos, Vector2 vel, float life,
            float size0, float size1, Color c0, Color c1, Shape shape,
            bool additive = true, float drag = 0f, float grav = 0f,
            float rot = 0f, float rotVel = 0f, bool stretch = false,
            bool curl = false)
        {
            // Once the pool is full, a random live particle is overwritten and lost.
            if (I == null) return;
            Fx s = I;
            int i;
            if (s.count < Max) i = s.count++;
            else i = Random.Range(0, Max);

            s.ps[i] = new P
            {
                Pos = pos, Vel = vel, Life = 0f, MaxLife = Mathf.Max(0.01f, life),
                Size0 = size0, Size1 = size1, C0 = c0, C1 = c1,
                Shape = (byte)shape, Additive = additive,
                Drag = drag, Grav = grav,
                Rot = rot, RotVel = rotVel, Stretch = stretch, Curl = curl
            };
        }

        // Atlas cell width in UV space (8 cells across).
        private const float InvCells = 1f / Gfx.AtlasCells;

        // Burst helpers: callers need no RNG.
        public static void Burst(Vector2 pos, int n, Color c, float speedMin,
            float speedMax, float life, float size,
            Shape shape = Shape.Sparkle, float drag = 3f, float grav = 0f,
            float angle = 0f, float spread = 360f, bool stretch = false,
            bool additive = true)
        {
            // angle is the centre direction in degrees and spread is the full arc. For example,
            // angle 90 with spread 60 gives directions from 60 to 120 degrees. Each particle
            // shrinks to size 0 and fades to alpha 0.
            for (int i = 0; i < n; i++)
            {
                float a = (angle + Random.Range(-spread * 0.5f, spread * 0.5f)) * Mathf.Deg2Rad;
                float sp = Random.Range(speedMin, speedMax);
                Vector2 v = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * sp;
                float l = life * Random.Range(0.6f, 1.2f);
                float s = size * Random.Range(0.6f, 1.25f);
                Emit(pos, v, l, s, 0f, c, Gfx.WithA(c, 0f), shape,
                    additive, drag, grav, Random.Range(0f, 360f),
                    Random.Range(-400f, 400f), stretch);
            }
        }

        // Single expanding ring.
        public static void Shockwave(Vector2 pos, Color c, float r0, float r1, float life)
        {
            // Radii are doubled because Size holds a full width, and Tick halves it back to a
            // radius.
            c = Gfx.WithA(c, c.a * 0.6f * GameSettings.RingScale);
            Emit(pos, Vector2.zero, life, r0 * 2f, r1 * 2f, c, Gfx.WithA(c, 0f),
                Shape.Ring, true);
        }

        // Soft focal flare.
        public static void Flare(Vector2 pos, Color c, float size, float life)
        {
            c = Gfx.WithA(c, c.a * 0.55f * GameSettings.FlareScale);
            Emit(pos, Vector2.zero, life, size, size * 0.3f, c, Gfx.WithA(c, 0f),
                Shape.Glow, true);
        }

        // Wall-clock cadence: owns its timing via TimeScale.
        private void LateUpdate()
        {
            // Uses unscaled time so that Time.timeScale does not freeze particles. Only TimeScale
            // changes their pace.
            if (!ManualTick) Tick(Time.unscaledDeltaTime);
        }

        // When set, Tick is driven by the caller instead of LateUpdate.
        public bool ManualTick;

        public void Tick(float rawDt)
        {
            float dt = rawDt * TimeScale;
            flowT += dt;

            int na = 0, nt = 0;
            Vtx[] va = add.V, vt = alpha.V;

            for (int i = 0; i < count; i++)
            {
                ref P q = ref ps[i];
                q.Life += dt;
                if (q.Life >= q.MaxLife)
                {
                    // The particle moved in from the end has not been stepped yet, so i-- makes
                    // the loop process this slot again.
                    ps[i] = ps[--count];
                    i--;
                    continue;
                }
                // Damping of 1/(1+Drag*dt) cannot flip the velocity. For example, Drag 3 at dt 0.1
                // keeps about 77% of the speed.
                if (q.Drag != 0f) q.Vel *= 1f / (1f + q.Drag * dt);
                // A positive Grav pulls toward negative y.
                q.Vel.y -= q.Grav * dt;
                if (q.Curl)
                {
                    float fx = Mathf.Sin(q.Pos.y * 1.3f + flowT * 0.7f) * 0.5f;
                    float fy = Mathf.Cos(q.Pos.x * 1.1f + flowT * 0.5f) * 0.35f;
                    // Eases the velocity toward the flow field at rate dt*1.5, capped at 1, so
                    // curl particles slowly lose their launch velocity.
                    q.Vel += (new Vector2(fx, fy) - q.Vel) * Mathf.Min(1f, dt * 1.5f);
                }
                q.Pos += q.Vel * dt;
                q.Rot += q.RotVel * dt;

                // f stays below 1 because expired particles were removed above. s is the
                // half-size: Size0 4, Size1 0 and f 0.25 give s = 1.5.
                float f = q.Life / q.MaxLife;
                float s = (q.Size0 + (q.Size1 - q.Size0) * f) * 0.5f;
                Color col = Color.LerpUnclamped(q.C0, q.C1, f);

                float axx, axy, ayx, ayy;
                // Points the long axis along the velocity and ignores Rot. For s=1 and speed 10
                // the length is 2.2 and the width 0.35. Below a speed of 0.001 the quad lies along
                // +x.
                if (q.Stretch)
                {
                    float vx = q.Vel.x, vy = q.Vel.y;
                    float sp = Mathf.Sqrt(vx * vx + vy * vy);
                    float dx = 1f, dy = 0f;
                    if (sp > 0.001f) { dx = vx / sp; dy = vy / sp; }
                    float len = s * (1f + sp * 0.12f);
                    float wid = s * 0.35f;
                    axx = dx * len; axy = dy * len;
                    ayx = -dy * wid; ayy = dx * wid;
                }
                else
                {
                    float ang = q.Rot * Mathf.Deg2Rad;
                    float c = Mathf.Cos(ang) * s, sn = Mathf.Sin(ang) * s;
                    axx = c; axy = sn; ayx = -sn; ayy = c;
                }

                // Shape picks a horizontal atlas cell, and V covers the full 0 to 1 range.
                float u0 = q.Shape * InvCells;
                float u1 = u0 + InvCells;
                if (q.Additive) Write(va, na++, q.Pos, axx, axy, ayx, ayy, u0, u1, col);
                else Write(vt, nt++, q.Pos, axx, axy, ayx, ayy, u0, u1, col);
            }

            // Flushing after the loop gives each layer its exact quad count for this frame.
            Flush(add, na);
            Flush(alpha, nt);
        }

        private static void Write(Vtx[] v, int q, Vector2 pos,
            float axx, float axy, float ayx, float ayy, float u0, float u1, Color col)
        {
            // The corners are the centre plus or minus both axis vectors. Their order matches the
            // index pattern from Build.
            int b = q * 4;
            // Converting to Color32 clamps each channel to a byte, so values above 1 saturate.
            Color32 c = col;
            float cx = pos.x, cy = pos.y;
            v[b + 0] = new Vtx { Pos = new Vector3(cx - axx - ayx, cy - axy - ayy, 0f), Col = c, Uv = new Vector2(u0, 0f) };
            v[b + 1] = new Vtx { Pos = new Vector3(cx - axx + ayx, cy - axy + ayy, 0f), Col = c, Uv = new Vector2(u0, 1f) };
            v[b + 2] = new Vtx { Pos = new Vector3(cx + axx + ayx, cy + axy + ayy, 0f), Col = c, Uv = new Vector2(u1, 1f) };
            v[b + 3] = new Vtx { Pos = new Vector3(cx + axx - ayx, cy + axy - ayy, 0f), Col = c, Uv = new Vector2(u1, 0f) };
        }

        private static void Flush(Layer layer, int n)
        {
            if (n == 0)
            {
                // The submesh is reset only when it last drew something, which avoids a redundant
                // mesh call every idle frame.
                if (layer.Live != 0)
                {
                    var sd = new SubMeshDescriptor(0, 0) { bounds = Huge };
                    layer.Mesh.SetSubMesh(0, sd, Quiet);
                    layer.Live = 0;
                }
                layer.Renderer.enabled = false;
                return;
            }
            // Uploads only the first n quads. Older vertices past that point stay in the buffer
            // but lie outside the submesh range.
            layer.Mesh.SetVertexBufferData(layer.V, 0, 0, n * 4, 0, Quiet);
            if (n != layer.Live)
            {
                // The descriptor is rebuilt only when the count changes. Otherwise the earlier
                // range still covers exactly n quads.
                var sd = new SubMeshDescriptor(0, n * 6) { bounds = Huge, firstVertex = 0, vertexCount = n * 4 };
                layer.Mesh.SetSubMesh(0, sd, Quiet);
                layer.Live = n;
            }
            layer.Renderer.enabled = true;
        }

        /// <summary>
        /// Must stay in the same field order as Layout, or positions, colours and UVs will be read
        /// from the wrong bytes.
        /// </summary>
        private struct Vtx
        {
            public Vector3 Pos;
            public Color32 Col;
            public Vector2 Uv;
        }
    }
}

using UnityEngine;
using System.Collections.Generic;

namespace Renrovia
{
    // ================================================================================
    // The player avatar: a hand-drawn low-poly dove. Body + head + beak + tail,
    // two wings mounted on the shoulders that hinge and animate on flap.
    // Mesh is rebuilt every pose.
    // ================================================================================
    public sealed class DoveAvatar : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private Transform body;
        private Mesh mesh;
        private Mesh rimMesh;                       // halo of light just behind the dove
        private SpriteRenderer halo;
        private MeshRenderer rimRenderer;
        private MaterialPropertyBlock rimBlock;
        private MeshRenderer shapeRenderer;
        private MaterialPropertyBlock shapeBlock;
        private float wing; // 0..1 wing stroke
        private float wingVel;
        private float squash;
        private float tilt;
        private float pitchVel;

        // ---- trail: a ribbon of quads in WORLD space so the wake stays put -
        private Mesh trailMesh;
        private const int TrailMax = 34;
        private readonly System.Collections.Generic.List<Vector3> trailPts = new System.Collections.Generic.List<Vector3>();
        public bool TrailOn = true;
        private Vector3[] tv;
        private Color32[] tc;
        private Vector2[] tuv;
        private Color rim = Color.cyan;
        private Color env2 = Color.white;
        private int streakTier;

        // Body stretch: a damped spring kicked by flaps.
        private float stretch;
        private float stretchVel;
        public float ScrollSpeed = 8f;

        private float ghost = 1f;       // render alpha of the solid avatar
        private const int EchoCount = 3;
        private static readonly float[] EchoAlpha = { 0.25f, 0.15f, 0.08f };
        private Transform[] echoT;      // echo copies replaying recorded poses
        private MeshRenderer[] echoR;
        private MaterialPropertyBlock echoBlock;

        // ---- pose history: a ring buffer of the body's recent world poses
        private struct PoseRec
        {
            public float T;
            public Vector3 P;
            public Quaternion R;
            public Vector3 S;
        }
        private readonly PoseRec[] poseHist = new PoseRec[48];
        private int poseHead;
        private int poseCount;
        private float poseClock;

        // ---- mesh build buffers
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Color32> c = new List<Color32>();
        private readonly List<int> t = new List<int>();
        private int builtVerts = -1;

        public void SetStreak(int combo)
        {
            // Combo 8, 16 and 32 step up the tier; the tier widens and brightens the trail, and
            // tier 3 adds the hue cycle.
            streakTier = combo >= 32 ? 3 : combo >= 16 ? 2 : combo >= 8 ? 1 : 0;
        }

        public static DoveAvatar Create(Transform parent)
        {
            var go = new GameObject("Dove");
            go.transform.SetParent(parent, false);
            var d = go.AddComponent<DoveAvatar>();
            d.Build();
            return d;
        }

		        private void Build()
		        {
		            body = new GameObject("Body").transform;
		            body.SetParent(transform, false);

		            halo = Gfx.Sprite(body, "Halo", Gfx.Glow, Gfx.Add, 28, new Color(1f, 1f, 1f, 0.20f));
		            halo.transform.localScale = Vector3.one * 2.4f;

		            // Rim: a slightly larger copy of the dove mesh, drawn additively behind it.
		            // Colour is set through its property block.
		            var rim = new GameObject("Rim");
		            rim.transform.SetParent(body, false);
		            rim.transform.localScale = Vector3.one * 1.10f;
		            rim.transform.localPosition = new Vector3(-0.010f, 0f, 0f);
		            mesh = new Mesh { name = "Dove" };
		            mesh.MarkDynamic();
		            // The rim shares the very same Mesh as the main shape, so every RebuildShape
		            // updates both; the rim differs only by its 1.10 scale, small backward offset,
		            // additive material and colour block.
		            rimMesh = mesh;
		            rim.AddComponent<MeshFilter>().sharedMesh = rimMesh;
		            rimRenderer = rim.AddComponent<MeshRenderer>();
		            rimRenderer.sharedMaterial = Gfx.Add;
		            rimRenderer.sortingOrder = 29;
		            rimBlock = new MaterialPropertyBlock();

		            // Main dove, coloured by the mesh's vertex colours.
		            var sh = new GameObject("Shape");
		            sh.transform.SetParent(body, false);
		            sh.AddComponent<MeshFilter>().sharedMesh = mesh;
		            var r = sh.AddComponent<MeshRenderer>();
		            r.sharedMaterial = Gfx.Alpha;
		            r.sortingOrder = 30;
		            shapeRenderer = r;
		            shapeBlock = new MaterialPropertyBlock();
   
		            // ---- wake trail: a separate sibling of the dove, drawn behind it
		            var trailGo = new GameObject("Trail");
		            trailGo.transform.SetParent(transform.parent, false);
		            trailMesh = new Mesh { name = "Trail" };
		            trailMesh.MarkDynamic();
		            trailGo.AddComponent<MeshFilter>().sharedMesh = trailMesh;
		            var tr = trailGo.AddComponent<MeshRenderer>();
		            const int MaxPts = TrailMax;
		            tr.sharedMaterial = Gfx.Add;
		            tr.sortingOrder = 26;
		            tv = new Vector3[MaxPts * 2];
		            tc = new Color32[MaxPts * 2];
		            tuv = new Vector2[MaxPts * 2];
		            // Each trail point i owns vertices 2i and 2i+1 (its two edges); quad i joins
		            // them to point i+1. For i = 0 that gives triangles 0,1,3 and 0,3,2, so 34
		            // points make 33 quads and 198 indices.
		            int[] ti = new int[(MaxPts - 1) * 6];
		            for (int i = 0; i < MaxPts - 1; i++)
		            {
		                int v = i * 2;
		                ti[i * 6] = v; ti[i * 6 + 1] = v + 1; ti[i * 6 + 2] = v + 3;
		                ti[i * 6 + 3] = v; ti[i * 6 + 4] = v + 3; ti[i * 6 + 5] = v + 2;
		            }
		            for (int i = 0; i < tuv.Length; i++) tuv[i] = new Vector2(.5f, .5f);
		            trailMesh.vertices = tv; trailMesh.colors32 = tc; trailMesh.uv = tuv; trailMesh.triangles = ti;
		            // Trail vertices are written in world coordinates and bounds are never
		            // recalculated, so a huge fixed box keeps the renderer from being culled
		            // wherever the wake goes.
		            trailMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f); // the trail lives in world space
		            RebuildShape();
		        }

        public void SetColors(Color rimColor)
        {
            SetEnv(rimColor, rimColor);
        }

        public void SetEnv(Color primary, Color secondary)
        {
            rim = primary;
            env2 = secondary;
            halo.color = Gfx.WithA(primary, 0.13f);
            rimBlock.SetColor(ColorId, Gfx.WithA(primary, 0.55f));
            rimRenderer.SetPropertyBlock(rimBlock);
        }

        public void OnFlap(bool orb)
        {
            wingVel = orb ? 24f : 13f;
            stretchVel += orb ? 9f : 6f;
        }

        private float flipVisual = 1f;
        private float scale = 1f;
        private float bank = 1f; // 0 = banked edge-on toward the camera, 1 = wings out wide

        // ---- gravity flip: SnapFlip makes the next pose flip at once instead of easing.
        private bool snapFlip;
        public void SnapFlip() { snapFlip = true; }

        public void SetGhost(float a)
        {
            // Skipping equal values avoids re-pushing the property block every frame.
            if (Mathf.Approximately(a, ghost)) return;
            ghost = a;
            shapeBlock.SetColor(ColorId, new Color(1f, 1f, 1f, a));
            shapeRenderer.SetPropertyBlock(shapeBlock);
        }

        private int sortAdd;    // total sorting offset added so far
        public void SetSortingOffset(int add)
        {
            // The running total lets echoes built later by BuildEchoes start at the same shifted
            // sorting order.
            sortAdd += add;
            if (echoR != null) foreach (MeshRenderer r in echoR) r.sortingOrder += add;
            // This reaches the halo, rim and shape; the echoes and the trail sit under the parent
            // and need the separate passes around it.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.sortingOrder += add;
            if (trailMesh != null)
                foreach (MeshRenderer r in transform.parent.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh == trailMesh)
                        r.sortingOrder += add;
        }

        public void ClearTrail() { trailPts.Clear(); }

        public void SetVisible(bool v)
        {
            body.gameObject.SetActive(v);
            // Echoes are not under the body, so hiding the body does not hide them; they need
            // turning off here.
            if (!v && echoR != null) foreach (MeshRenderer r in echoR) r.enabled = false;
        }

        // ---------------------------------------------------- speed echoes
        //
        // The echoes replay the body's recorded poses, 0.07 s apart each, and
        // fade with age.
        private float echo;             // 0..1 amount

        public void SetEcho(float amount)
        {
            echo = Mathf.Clamp01(amount);
            if (echoR == null && echo > 0.001f) BuildEchoes();
        }

        private void BuildEchoes()
        {
            echoT = new Transform[EchoCount];
            echoR = new MeshRenderer[EchoCount];
            echoBlock = new MaterialPropertyBlock();
            // Echoes hang off the dove's parent, not the body, so they hold the world poses they
            // were given instead of following the live body.
            Transform skinParent = transform.parent != null ? transform.parent : transform;
            for (int i = 0; i < EchoCount; i++)
            {
                var e = new GameObject("Dove echo " + i);
                e.transform.SetParent(skinParent, false);
                e.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = e.AddComponent<MeshRenderer>();
                r.sharedMaterial = Gfx.Add;
                r.sortingOrder = 25 + sortAdd;
                r.enabled = false;
                echoT[i] = e.transform;
                echoR[i] = r;
            }
        }

        private void RecordPose(float dt)
        {
            poseClock += dt;
            // The head advances before the write, so poseHead always points at the newest record;
            // poseCount stops at 48 once the ring is full.
            poseHead = (poseHead + 1) % poseHist.Length;
            poseHist[poseHead] = new PoseRec { T = poseClock, P = body.position, R = body.rotation, S = body.lossyScale };
            if (poseCount < poseHist.Length) poseCount++;
            if (echoR == null) return;

            bool show = echo > 0.01f && body.gameObject.activeInHierarchy;
            for (int i = 0; i < EchoCount; i++)
            {
                // newest recorded pose at least (i + 1) * 0.07 s old
                float when = poseClock - 0.07f * (i + 1);
                int found = -1;
                for (int k = 0; k < poseCount; k++)
                {
                    int idx = (poseHead - k + poseHist.Length) % poseHist.Length;
                    if (poseHist[idx].T <= when) { found = idx; break; }
                }
                echoR[i].enabled = show && found >= 0;
                if (!echoR[i].enabled) continue;
                PoseRec rec = poseHist[found];
                echoT[i].SetPositionAndRotation(rec.P, rec.R);
                // The recorded world scale carries the flip, stretch and beat pulse into the echo.
                echoT[i].localScale = rec.S;
                echoBlock.SetColor(ColorId, Gfx.WithA(rim, EchoAlpha[i] * echo));
                echoR[i].SetPropertyBlock(echoBlock);
            }
        }

        public void Pose(Vector2 pos, float vy, int grav, bool mini, float dt, float beatPulse)
        {
            transform.position = new Vector3(pos.x, pos.y, 0f);

            float velUp = vy * grav;
            // Resting fold grows with falling speed: 0.28 at velUp -1, up to 0.42 at -9 or faster.
            // Rising or slow falls give 0, so the wing may drop fully.
            float restFold = velUp < -1f ? Mathf.Lerp(0.28f, 0.42f, Mathf.InverseLerp(-1f, -9f, velUp)) : 0f;

            // ---- Wing stroke: a flap kicks the stroke up; a constant drag brings it back,
            // with a small bounce off the top. While falling, the wings ease toward a
            // partial fold instead of dropping all the way.
            wing += wingVel * dt;
            wingVel -= 75f * dt;
            // Hitting the top reverses the stroke at 15% of its speed, which gives the small
            // bounce.
            if (wing > 1f) { wing = 1f; wingVel = -Mathf.Abs(wingVel) * 0.15f; }
            if (wing < restFold && wingVel <= 0f) { wing = Mathf.MoveTowards(wing, restFold, dt * 4f); wingVel = 0f; }
            // This runs last, so wing never leaves the frame below 0 whatever the lines above did.
            if (wing < 0f) { wing = 0f; wingVel = 0f; }

            // ---- stretch: a damped spring, kicked by flaps
            stretchVel += (-520f * stretch - 26f * stretchVel) * dt;
            stretch += stretchVel * dt;

            squash = 0f;

            // ---- gravity flip: ease the vertical flip toward the gravity sign unless snapped.
            float flipTarget = grav;
            // Easing at 9 per second, a full flip from 1 to -1 takes about 0.22 s. On the way the
            // vertical scale passes through zero, so the dove briefly flattens.
            flipVisual = snapFlip ? flipTarget : Mathf.MoveTowards(flipVisual, flipTarget, dt * 9f);
            snapFlip = false;

            float targetScale = mini ? 0.75f : 1.1f;
            // Exponential smoothing written as 1 - exp(-dt·k) converges at the same rate whatever
            // the frame time.
            scale = Mathf.Lerp(scale, targetScale, 1f - Mathf.Exp(-dt * 14f));

            // Tilt toward the flight direction: vertical speed against scroll speed, in degrees.
            float targetTilt = Mathf.Atan2(velUp, Mathf.Max(1f, ScrollSpeed)) * Mathf.Rad2Deg;
            targetTilt = Mathf.Clamp(targetTilt, -70f, 35f);
            // The sign is applied after the clamp, so under flipped gravity the allowed range
            // mirrors to -35..70.
            targetTilt *= grav;
            // With w of about 39.3 rad/s, stiffness w² and damping 2w make the pitch spring
            // critically damped: it reaches the target tilt quickly without overshoot.
            float w = 2f * Mathf.PI * 6.25f; // critically damped pitch spring
            pitchVel += (w * w * (targetTilt - tilt) - 2f * w * pitchVel) * dt;
            float prevTilt = tilt;
            tilt += pitchVel * dt;
            body.localRotation = Quaternion.Euler(0, 0, tilt);

            // ---- banking: narrow the wings while the body is rolling fast; open them
            // back up as it levels.
            float rate = Mathf.Abs(tilt - prevTilt) / Mathf.Max(dt, 0.0001f); // deg/s of roll
            // Roll slower than 60 deg/s keeps the wings fully open (1); 400 deg/s or more narrows
            // them to 0.8.
            float bankTarget = Mathf.Lerp(1f, 0.8f, Mathf.InverseLerp(60f, 400f, rate));
            bank = Mathf.Lerp(bank, bankTarget, 1f - Mathf.Exp(-dt * 12f));

            // The stretch clamp bounds the visible squash even when the spring overshoots; the x
            // and y factors move in opposite directions so the body roughly keeps its area.
            float st = Mathf.Clamp(stretch, -0.15f, 0.25f);
            float sx = (1f + st * 0.75f) * scale * (1f + beatPulse * 0.03f);
            float sy = (1f - st * 0.55f) * scale * (1f + beatPulse * 0.03f);
            body.localScale = new Vector3(sx, sy * flipVisual, 1f);

            RebuildShape();
            RecordPose(dt);

            if (TrailOn)
            {
                // The newest point goes in at index 0, set back by a quarter of the scaled body
                // length so the wake starts at the tail rather than the centre.
                trailPts.Insert(0, new Vector3(pos.x - 0.25f * scale, pos.y, 0f));
                if (trailPts.Count > TrailMax) trailPts.RemoveAt(trailPts.Count - 1);
            }
            UpdateTrail(scale);
        }

        private void UpdateTrail(float s)
        {
            const int Segs = TrailMax;
            int n = trailPts.Count;
            for (int i = 0; i < Segs; i++)
            {
                // Unused slots collapse onto the oldest point with zero alpha, so the fixed index
                // buffer draws degenerate, invisible quads.
                if (i >= n || n < 2)
                {
                    tv[i * 2] = tv[i * 2 + 1] = n > 0 ? trailPts[n - 1] : Vector3.zero;
                    tc[i * 2] = tc[i * 2 + 1] = new Color32(0, 0, 0, 0);
                    continue;
                }
                Vector3 p = trailPts[i];
                Vector3 t = (i + 1 < n ? trailPts[i + 1] : trailPts[i - 1]);
                Vector3 dir = p - t;
                // The last point has no successor, so its direction comes from the previous point
                // and is negated to match the others.
                if (i + 1 >= n) dir = -dir;
                Vector2 nrm = new Vector2(-dir.y, dir.x);
                if (nrm.sqrMagnitude < 1e-6f) nrm = Vector2.up; else nrm.Normalize();
                // Width tapers linearly to nothing; opacity falls off quadratically.
                float f = (float)i / (Segs - 1);
                float w = Mathf.Lerp(0.13f, 0f, f) * s * (1f + Mathf.Clamp(stretch, 0f, 0.25f) * 2.2f) * (1f + streakTier * 0.30f);
                tv[i * 2] = p + (Vector3)(nrm * w);
                tv[i * 2 + 1] = p - (Vector3)(nrm * w);

                Color col = f < 0.30f ? Color.Lerp(Color.white, rim, f / 0.30f) : Color.Lerp(rim, env2, (f - 0.30f) / 0.70f);
                if (streakTier >= 3) col = Color.Lerp(col, Color.HSVToRGB(Mathf.Repeat(f * 1.3f + Time.unscaledTime * 0.35f, 1f), 0.65f, 1f), 0.55f);
                // At f = 0.5 and tier 0, alpha is 0.25 × 0.62 = 0.155; each streak tier adds 0.10
                // to the peak.
                col.a = (1f - f) * (1f - f) * (0.62f + streakTier * 0.10f);
                tc[i * 2] = tc[i * 2 + 1] = col;
            }
            trailMesh.vertices = tv;
            trailMesh.colors32 = tc;
        }

        // -------------------------------------------------------- geometry
        private void Tri(Vector2 a, Vector2 b, Vector2 c, Color ca, Color cb, Color cc)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c);
            this.c.Add(ca); this.c.Add(cb); this.c.Add(cc);
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
        }

        // The body outline, fan-triangulated from a hub point: tail tip, back, head,
        // nape, belly and hip.
        private static readonly Vector2[] BodyOutline =
        {
            new Vector2(-0.34f, 0.04f),   // tail trailing tip
            new Vector2(-0.06f, 0.170f),  // top of the tail, just behind the head
            new Vector2(0.20f, 0.180f),   // top of the back
            new Vector2(0.31f, 0.26f),    // bowed above the head, leading up
            new Vector2(0.40f, 0.210f),   // head top, onto the forehead
            new Vector2(0.54f, 0.12f),    // head front, where the beak meets it
            new Vector2(0.33f, 0.05f),    // nape / back of the head
            new Vector2(0.08f, -0.15f),   // belly
            new Vector2(-0.24f, -0.09f),  // hip
        };

        private void RebuildShape()
        {
            v.Clear(); c.Clear(); t.Clear();

            // Palette: base tones tinted toward the environment colours.
            Color white = Color.Lerp(Color.white, env2, 0.16f);                                                  // leading-edge / wing highlight
            Color body = Color.Lerp(new Color(0.70f, 0.76f, 0.95f), rim, 0.38f);                                 // steel-blue body
            Color dark = Color.Lerp(new Color(0.40f, 0.46f, 0.76f), rim * 0.75f, 0.55f);                         // shadowed tones
            Color bright = Color.Lerp(new Color(0.90f, 0.93f, 1f), env2, 0.10f);

            // The near wing flashes brighter around mid-stroke.
            float flash = Mathf.Clamp01(1f - Mathf.Abs(wing - 0.55f) * 4f);
            bright = Color.Lerp(bright, Color.white, flash * 0.6f);

            // Far wing, behind the body: smaller and in shadow.
            float farAngle = Mathf.Lerp(18f, 92f, Mathf.Clamp01(wing * 0.9f));
            AddWing(new Vector2(-0.02f, 0.10f), farAngle, 0.82f, dark, dark * 0.9f);

            // Tail: two overlapping wedges.
            Tri(new Vector2(-0.280f, 0.02f), new Vector2(-0.620f, 0.160f), new Vector2(-0.660f, 0f), body, white, body);
            Tri(new Vector2(-0.280f, 0f), new Vector2(-0.660f, 0f), new Vector2(-0.580f, -0.140f), body, dark, dark);

            // Body: fan from the hub around BodyOutline; points above the midline are lit.
            Vector2 hub = new Vector2(0.02f, 0.03f);
            Vector2[] o = BodyOutline;
            for (int i = 0; i < o.Length; i++)
            {
                Vector2 a = o[i], b = o[(i + 1) % o.Length];
                // Outline points above y 0.02 take the highlight, so the back is lit and the belly
                // stays in body colour.
                Color ca = (a.y > 0.02f) ? white : body;
                Color cb = (b.y > 0.02f) ? white : body;
                Tri(hub, a, b, white, ca, cb);
            }

            // Beak - the only warm point.
            Tri(new Vector2(0.44f, 0.17f), new Vector2(0.58f, 0.115f), new Vector2(0.42f, 0.09f),
                new Color(1f, 0.82f, 0.45f), new Color(1f, 0.7f, 0.35f), new Color(1f, 0.75f, 0.4f));

            // Near wing, drawn on top (in front).
            float foldOpen = Mathf.Lerp(6f, 104f, wing);
            AddWing(new Vector2(0f, 0.12f), foldOpen, 1f, bright, body);

            // Topology is only reset when the vertex count changes. Every pose emits the same 18
            // triangles (54 vertices), so after the first call, where builtVerts starts at -1,
            // only positions and colours are re-uploaded.
            if (v.Count != builtVerts)
            {
                mesh.Clear();
                mesh.SetVertices(v);
                mesh.SetColors(c);
                mesh.SetTriangles(t, 0);
                builtVerts = v.Count;
            }
            else
            {
                mesh.SetVertices(v);
                mesh.SetColors(c);
            }
        }

        // A wing: three triangles about the shoulder, rotated by `angle` and scaled by
        // `size`. Each point is scaled along the chord by `bank` for the edge-on banking.
        private void AddWing(Vector2 shoulder, float angle, float size, Color white, Color body)
        {
            Quaternion q = Quaternion.Euler(0f, 0f, angle);
            float bk = bank;
            System.Func<Vector2, Vector2> R = delegate(Vector2 p)
            {
                // Banking scales only the chord (x) before rotation, so the wing narrows along its
                // length axis whatever its angle.
                return shoulder + (Vector2)(q * (Vector3)(new Vector2(p.x * bk, p.y) * size));
            };
            Vector2 j0 = R(new Vector2(0.00f, 0.00f));
            Vector2 j1 = R(new Vector2(0.22f, 0.00f));
            Vector2 xt = R(new Vector2(0.02f, 0.30f));
            Vector2 zt = R(new Vector2(-0.30f, 0.56f));
            Vector2 pc = R(new Vector2(-0.24f, 0.26f));
            Tri(j0, j1, xt, white, white, body);
            Tri(j0, xt, pc, white, body, body);
            Tri(pc, xt, zt, body, white, Color.white);
        }
    }
}

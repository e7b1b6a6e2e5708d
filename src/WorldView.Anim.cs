/*
 * Builds and animates the sprite visuals for each entity kind. Build lays out a kind's
 * SpriteRenderers in a fixed order in ev.S (gates also get two half transforms in ev.P), and
 * Animate addresses those parts by index, so a recipe and its animation case must change together.
 * Configure runs whenever a visual is acquired: it recolours portals and places them. Animate runs
 * every frame, driven by the class's shared clocks (Now, Kick, BeatPhase, SongT, CamX, BirdX), and
 * uses ev.Hit for a short pop after a hit or collect. MarkKiller runs after Animate on the entity
 * that ended the run and overwrites the colours Animate just set.
 */
using UnityEngine;

namespace Renrovia
{
    // The per-kind sprite recipes + per-frame animation.

    public sealed partial class WorldView
    {
        /// The hazard that ended the run reads unmistakably through the spectacle: a sharp white
        /// flicker pulse (NOT a layer) over the kind's own colour. Only one exists per attempt.
        public static Color DangerColor => GameSettings.DangerColor;

        /// <summary>
        /// Runs after Animate in the same frame, so these colours replace the animated ones. Each
        /// enabled part becomes the danger colour lifted toward white, except dark alpha-blended
        /// parts.
        /// </summary>
        void MarkKiller(EV ev)
        {
            // Repeat(Now*8, 1) sweeps 0..1 eight times a second; P is 1 for the first 55% of each
            // cycle and 0.55 for the rest. For example, Now=0.1 gives 0.8, so P=0.55.
            float P = Mathf.Repeat(Now * 8f, 1f) < 0.55f ? 1f : 0.55f;   // 8 Hz flicker
            // Lifts the colour toward white by 25% when P=1 and by 13.75% when P=0.55.
            var marked = Color.Lerp(DangerColor, Color.white, 0.25f * P);
            foreach (var s in ev.S)
            {
                // Hidden parts, such as an inactive cue ring or the unused third size-portal
                // arrow, are left untouched.
                if (!s.enabled) continue;
                // The part's own alpha is kept, so warning parts stay as transparent as they were
                // and flashing parts are floored before P scales them.
                float a = s.color.a;
                // Dark alpha-blended parts (a saw's back) darken toward the danger colour instead of flashing.
                bool warning = s.sharedMaterial == Gfx.Alpha && s.color.maxColorComponent < 0.2f;
                // Flashing alpha is max(a, 0.6)*P. A glow at alpha 0.18 with P=0.55 gives 0.33.
                // Warning parts move 80% toward 35% of the danger colour and keep their alpha.
                s.color = warning ? Color.Lerp(s.color, DangerColor * 0.35f, 0.8f).WithA(a) : marked.WithA(Mathf.Max(a, 0.6f) * P);
            }
        }

        /// <summary>
        /// Appends to ev.S in call order, so the order of Part calls in a recipe defines the slot
        /// index Animate reads.
        /// </summary>
        SpriteRenderer Part(EV ev, Transform parent, string name, Sprite sprite, Material mat, int order, Color c)
        {
            var sr = Gfx.Sprite(parent, name, sprite, mat, order, c);
            ev.S.Add(sr);
            return sr;
        }

        /// The sprite recipe for a kind; the slot order in ev.S is what Animate indexes.
        EV Build(EntKind kind)
        {
            var ev = new EV();
            ev.Go = new GameObject(kind.ToString());
            ev.T = ev.Go.transform;
            // Parented under entRoot without keeping world position; Acquire places the root
            // afterwards.
            ev.T.SetParent(entRoot, false);
            switch (kind)
            {
                // Gate: two halves, each a child transform in ev.P with six parts. Slots 0..5
                // belong to the top half and 6..11 to the bottom, matching k*6 in AnimateGate.
                // Sliced and tiled parts are added to ev.S directly rather than through Part.
                case EntKind.Gate:
                    for (int k = 0; k < 2; k++)
                    {
                        var half = new GameObject(k == 0 ? "Top" : "Bottom").transform;
                        half.SetParent(ev.T, false);
                        ev.P.Add(half);
                        ev.S.Add(Gfx.Sliced(half, "Glow", Gfx.GlowRect, Gfx.Add, 0, Color.white, Vector2.one));
                        ev.S.Add(Gfx.Sprite(half, "Glass", Gfx.Px, Gfx.Glass, 1, Color.white));
                        ev.S.Add(Gfx.Tiled(half, "Spine", Gfx.Px, Gfx.Add, 2, Color.white, Vector2.one));
                        ev.S.Add(Gfx.Sliced(half, "Outline", Gfx.Outline, Gfx.Alpha, 3, Color.white, Vector2.one));
                        ev.S.Add(Gfx.Sprite(half, "Cap", Gfx.Px, Gfx.AddHot, 4, Color.white));
                        ev.S.Add(Gfx.Sprite(half, "Cap glow", Gfx.Glow, Gfx.Add, 4, Color.white));
                    }
                    break;
                // Saw slots: 0 glow, 1 back, 2 blade, 3 hub, 4 warn. Warn is added last but drawn
                // at order 5 with the glow. The back is alpha-blended, which is what lets
                // MarkKiller treat it as a warning part while its colour stays under 0.2.
                case EntKind.Saw:
                    Part(ev, ev.T, "Glow", Gfx.Glow, Gfx.Add, 5, Color.white);
                    Part(ev, ev.T, "Back", Gfx.Disc, Gfx.Alpha, 6, Color.black);
                    Part(ev, ev.T, "Blade", Gfx.Saw, Gfx.Alpha, 7, Color.white);
                    Part(ev, ev.T, "Hub", Gfx.RingThin, Gfx.AddHot, 8, Color.white);
                    Part(ev, ev.T, "Warn", Gfx.RingThin, Gfx.Add, 5, Color.white);
                    break;
                // Orb slots: 0 glow, 1 core, 2 ring, 3 pulse (the anticipation cue), 4 spark.
                case EntKind.Orb:
                    Part(ev, ev.T, "Glow", Gfx.Glow, Gfx.Add, 10, OrbColor);
                    Part(ev, ev.T, "Core", Gfx.Disc, Gfx.Alpha, 11, OrbColor);
                    Part(ev, ev.T, "Ring", Gfx.RingSprite, Gfx.AddHot, 12, OrbColor);
                    Part(ev, ev.T, "Pulse", Gfx.RingThin, Gfx.Add, 12, OrbColor);
                    Part(ev, ev.T, "Spark", Gfx.Diamond, Gfx.AddHot, 13, Color.white);
                    break;
                // Ring slots 0..3 are fixed; the RingDots path dots fill slots 4 onward.
                case EntKind.Ring:
                    Part(ev, ev.T, "Glow", Gfx.Glow, Gfx.Add, 10, RingColor);
                    Part(ev, ev.T, "Ring", Gfx.RingSprite, Gfx.AddHot, 11, RingColor);
                    Part(ev, ev.T, "Inner", Gfx.RingThin, Gfx.Add, 11, RingColor);
                    Part(ev, ev.T, "Arrow", Gfx.Chevron, Gfx.AddHot, 12, Color.white);
                    for (int k = 0; k < RingDots; k++)
                        Part(ev, ev.T, "Arc " + k, Gfx.Glow, Gfx.AddHot, 11, RingColor);
                    break;
                // The three portal kinds share one layout: 0 curtain, 1 and 2 posts, 3..5 arrows,
                // 6 field. Configure and Animate both rely on it.
                case EntKind.GravityPortal:
                case EntKind.SizePortal:
                case EntKind.SwoopPortal:
                    Part(ev, ev.T, "Curtain", Gfx.Beam, Gfx.Add, 8, Color.white);
                    Part(ev, ev.T, "Post L", Gfx.Px, Gfx.AddHot, 33, Color.white);
                    Part(ev, ev.T, "Post R", Gfx.Px, Gfx.AddHot, 33, Color.white);
                    Part(ev, ev.T, "Arrow A", Gfx.Chevron, Gfx.AddHot, 34, Color.white);
                    Part(ev, ev.T, "Arrow B", Gfx.Chevron, Gfx.AddHot, 34, Color.white);
                    Part(ev, ev.T, "Arrow C", Gfx.Chevron, Gfx.AddHot, 34, Color.white);
                    Part(ev, ev.T, "Field", Gfx.Px, Gfx.Add, 9, Color.white);
                    break;
                // Speed slots: 0 beam, 1..4 chevrons, 5 and 6 posts, matching S[1+i] and S[5+i] in
                // Animate.
                case EntKind.SpeedPortal:
                    Part(ev, ev.T, "Beam", Gfx.Beam, Gfx.Add, 8, Color.white);
                    for (int k = 0; k < 4; k++)
                        Part(ev, ev.T, "Chevron " + k, Gfx.Chevron, Gfx.AddHot, 34, Color.white);
                    Part(ev, ev.T, "Post L", Gfx.Px, Gfx.AddHot, 33, Color.white);
                    Part(ev, ev.T, "Post R", Gfx.Px, Gfx.AddHot, 33, Color.white);
                    break;
                // Note: 0 aura, 1 gem.
                case EntKind.Note:
                    Part(ev, ev.T, "Glow", Gfx.Glow, Gfx.Add, 12, Color.white);
                    Part(ev, ev.T, "Gem", Gfx.Diamond, Gfx.AddHot, 13, Color.white);
                    break;
                // Coin: 0 glow, 1 coin face, 2 beat ring.
                case EntKind.Coin:
                    Part(ev, ev.T, "Glow", Gfx.Glow, Gfx.Add, 12, CoinColor);
                    Part(ev, ev.T, "Coin", Gfx.Coin, Gfx.Alpha, 13, CoinColor);
                    Part(ev, ev.T, "Ring", Gfx.RingThin, Gfx.AddHot, 14, CoinColor);
                    break;
                // Checkpoint: 0 beam, 1 gem.
                case EntKind.Checkpoint:
                    Part(ev, ev.T, "Beam", Gfx.Beam, Gfx.Add, 8, BigColor);
                    Part(ev, ev.T, "Gem", Gfx.Diamond, Gfx.AddHot, 13, BigColor);
                    break;
                // Finish: 0 wide beam, 1 core beam.
                case EntKind.Finish:
                    Part(ev, ev.T, "Wide", Gfx.Beam, Gfx.Add, 8, Color.white);
                    Part(ev, ev.T, "Core", Gfx.Beam, Gfx.AddHot, 9, Color.white);
                    break;
            }
            // A kind with no case here gets an EV with no parts, and Animate has no case for it
            // either.
            return ev;
        }

        /// Per-acquire setup: portals take their kind's colour and a fixed height.
        void Configure(EV ev)
        {
            // Called from Acquire after the root is reset, so a pooled portal loses the colour of
            // its previous user.
            var e = ev.E;
            switch (e.Kind)
            {
                case EntKind.GravityPortal:
                case EntKind.SizePortal:
                case EntKind.SwoopPortal:
                {
                    // Swoop uses SwoopColor when A>0.5, otherwise that colour 55% toward white.
                    // Gravity uses FlipColor when A<0, otherwise UnflipColor. Size uses MiniColor
                    // when A>0.5, otherwise BigColor.
                    Color c = e.Kind == EntKind.SwoopPortal ? (e.A > 0.5f ? SwoopColor : Color.Lerp(SwoopColor, Color.white, 0.55f))
                            : e.Kind == EntKind.GravityPortal ? (e.A < 0f ? FlipColor : UnflipColor)
                            : (e.A > 0.5f ? MiniColor : BigColor);
                    // This is the only place the portal's hue is set; Animate reads it back each
                    // frame from S[1].color and changes only the alpha.
                    foreach (var s in ev.S) s.color = c;
                    // Size portals sit on the path (kept inside the play area); the others are centred.
                    float y = e.Kind == EntKind.SizePortal
                        ? Mathf.Clamp(level.PathY[Mathf.Clamp(e.Step, 0, level.PathY.Length - 1)], -2.4f, 2.4f)
                        : 0f;
                    // Replaces the e.Y position Acquire gave. Step is first clamped to a valid
                    // PathY index, then the path height is clamped to ±2.4, so a path value of 3.1
                    // places the portal at 2.4.
                    ev.T.position = new Vector3(e.X, y, 0f);
                    break;
                }
                case EntKind.SpeedPortal:
                    // Speed portals are plain white and centred at y=0.
                    foreach (var s in ev.S) s.color = Color.white;
                    ev.T.position = new Vector3(e.X, 0f, 0f);
                    break;
            }
        }

        void Animate(EV ev, bool used, float dt)
        {
            var e = ev.E;
            // enter() is 0 while the entity is at least halfW+0.6 beyond the camera and reaches 1
            // once it is halfW-3.0 ahead. With halfW=8 and the entity 7 units ahead,
            // fIn=(8.6-7)/3.6≈0.44.
            float fIn = enter(e); float ease = Gfx.EaseOutCubic(fIn);
            // Acquire resets Hit to -100, so age stays large and pop stays 0 until OnHit sets it.
            float age = Now - ev.Hit;   // seconds since the last hit / collect
            // pop falls linearly from 1 to 0 over 0.45 s; at age 0.09 it is 0.8.
            float pop = age >= 0f && age < 0.45f ? 1f - age / 0.45f : 0f;
            switch (e.Kind)
            {
                // Gates get both the eased ramp (for sliding) and the raw ramp (for fading).
                case EntKind.Gate: AnimateGate(ev, ease, fIn, pop); break;
                case EntKind.Saw:
                {
                    // The kick adds up to 7% to the saw's scale.
                    float spin = Gfx.EaseOutBack(fIn) * (1f + Kick * 0.07f);
                    float r = e.A * 2f;
                    // The 0.001 floor keeps the root scale non-zero while fIn is 0.
                    ev.T.localScale = Vector3.one * Mathf.Max(0.001f, spin);
                    // Moving saw: follow its path formula.
                    if (e.Amp > 0f)
                    {
                        // Only saws with Amp>0 are moved each frame from SawPos at song time;
                        // static saws keep the position Acquire gave.
                        e.SawPos(SongT, out float sx, out float sy);
                        ev.T.position = new Vector3(sx, sy, 0f);
                    }
                    ev.S[0].transform.localScale = Vector3.one * r * 2f;
                    ev.S[0].color = DangerColor.WithA(0.18f + Kick * 0.10f);
                    ev.S[1].transform.localScale = Vector3.one * r * 0.86f;
                    ev.S[1].color = SawBack;
                    // The warn ring grows with the settings boost: boost 1 gives 1.35r, boost 2
                    // gives 1.5r.
                    ev.S[4].transform.localScale = Vector3.one * r * (1.35f + 0.15f * (GameSettings.HazardWarnBoost - 1f));
                    ev.S[4].transform.localRotation = Quaternion.Euler(0, 0, -Now * 90f);   // slow counter-rotation
                    // Brightest at the start of each beat: 0.55*boost at BeatPhase 0, falling
                    // toward 0.30*boost as the beat ends.
                    ev.S[4].color = DangerColor.WithA((0.30f + 0.25f * (1f - BeatPhase)) * GameSettings.HazardWarnBoost);
                    ev.S[2].transform.localScale = Vector3.one * r * 1.06f;
                    // Spins at 260°/s times Tag, so Tag's sign sets the direction and Tag 0 holds
                    // the blade still.
                    ev.S[2].transform.localRotation = Quaternion.Euler(0, 0, Now * 260f * e.Tag);
                    ev.S[2].color = Color.Lerp(DangerColor, Color.white, 0.10f + Kick * 0.2f);
                    ev.S[3].transform.localScale = Vector3.one * r * 0.42f;
                    ev.S[3].color = Color.Lerp(DangerColor, Color.white, 0.5f);
                    break;
                }
                case EntKind.Orb:
                {
                    float spin = Gfx.EaseOutBack(fIn);
                    // a ramps from 0 to 1 over 0.35 s after the hit time. A used orb whose Hit was
                    // never set has a huge age, so it shows already faded out.
                    float a = used ? Mathf.Clamp01(age / 0.35f) : 0f;   // collect: swells and fades

                    // The collected orb swells up to 1.8 times its size while alive falls to 0.
                    ev.T.localScale = Vector3.one * Mathf.Max(0.001f, spin * (1f + a * 0.8f) * (1f + Kick * 0.05f));
                    float alive = used ? 1f - a : 1f;
                    ev.S[0].transform.localScale = Vector3.one * 2.4f;   // aura
                    ev.S[0].color = OrbColor.WithA(0.30f * alive);
                    ev.S[1].transform.localScale = Vector3.one * 0.46f;  // core
                    ev.S[1].color = Color.Lerp(OrbColor, Color.white, 0.35f).WithA(alive);
                    ev.S[2].transform.localScale = Vector3.one * 1.1f;   // ring
                    ev.S[2].color = OrbColor.WithA(alive);
                    // Anticipation cue: a ring that shrinks onto the orb over the last beat before the
                    // bird arrives, flashing white on arrival.
                    float beatLen = (float)level.Map.Beat;
                    float cueAge = (e.X - BirdX) / Mathf.Max(1f, Speed);
                    float cueT = Mathf.Clamp01(cueAge / beatLen);
                    // The cue shows from 1.5 beats before arrival until 0.08 s after, and never
                    // once the orb is used.
                    bool cueOn = !used && cueAge > -0.08f && cueAge < beatLen * 1.5f;
                    ev.S[3].enabled = cueOn;
                    ev.S[3].transform.localScale = Vector3.one * (1.1f + cueT * 2.2f);
                    // The cue turns fully white only within 0.06 s either side of arrival.
                    ev.S[3].color = Color.Lerp(OrbColor, Color.white, Mathf.Abs(cueAge) < 0.06f ? 1f : 0f).WithA((1f - cueT) * 0.95f * alive);
                    ev.S[4].transform.localScale = Vector3.one * 0.26f;   // sparkle on the core
                    ev.S[4].transform.localRotation = Quaternion.Euler(0, 0, Now * 120f);
                    ev.S[4].color = Color.white.WithA(alive);
                    break;
                }
                case EntKind.Ring:
                {
                    float spin = Gfx.EaseOutBack(fIn);
                    // The ring's collect animation runs over 0.4 s; during it the root swells to
                    // 2.2 times its size while alive drops to 0.
                    float used01 = used ? Mathf.Clamp01(age / 0.4f) : 0f;
                    float alive = 1f - used01;
                    float rr = e.A * 2f;         // ring radius (world units)
                    ev.T.localScale = Vector3.one * Mathf.Max(0.001f, spin * (1f + used01 * 1.2f));
                    ev.S[0].transform.localScale = Vector3.one * rr * 2f;            // aura
                    ev.S[0].color = RingColor.WithA(0.12f * alive);
                    ev.S[1].transform.localScale = Vector3.one * rr * (1f + Kick * 0.06f);  // broad ring
                    ev.S[1].color = RingColor.WithA(alive);
                    ev.S[2].transform.localScale = Vector3.one * rr * 0.62f;         // inner ring
                    ev.S[2].color = RingColor.WithA(0.6f * alive);
                    // Direction hint: chevron points up for Tag >= 0, down otherwise.
                    var hint = ev.S[3];
                    hint.transform.localScale = Vector3.one * rr * 0.45f;
                    hint.transform.localRotation = Quaternion.Euler(0, 0, e.Tag >= 0 ? 90f : -90f);
                    // The arrow bobs ±0.06 along the way it points, at 6 rad/s.
                    hint.transform.localPosition = new Vector3(0, (e.Tag >= 0 ? 1f : -1f) * Mathf.Sin(Now * 6f) * 0.06f, 0);
                    hint.color = Color.white.WithA(alive);
                    // tP stays at -1 until the ring is used, so no dot counts as passed. After
                    // collect it climbs from 0 to 1 over 0.6 s and keeps rising.
                    float tP = used ? age / 0.6f : -1f;
                    for (int k = 0; k < RingDots; k++)
                    {
                        // Dots trace the path ahead of the ring; on collect they light up in turn, then vanish.
                        var dot = ev.S[4 + k];
                        // Dot k sits (k+1)*13 path steps past the ring's step, clamped to the last
                        // index. From step 100 the dots land on 113, 126, … 256.
                        int ri = Mathf.Min(level.PathY.Length - 1, e.Step + (k + 1) * 13);
                        float dxw = (float)level.XAtStep(ri) - e.X, dyw = level.PathY[ri] - e.Y;
                        // The path offset is divided by the root scale, so the dots stay on the
                        // path while the root grows in or swells.
                        dot.transform.localPosition = new Vector3(dxw, dyw, 0) / Mathf.Max(0.001f, ev.T.localScale.x);
                        // Dot k lights once k ≤ tP*12; at tP=0.5, dots 0..6 are lit.
                        bool passed = tP >= 0f && k <= tP * RingDots;
                        // Unlit dots dim with distance: k=0 gives 1, k=11 gives about 0.21.
                        float blink = 1f - k / 14f;
                        dot.transform.localScale = Vector3.one * (passed ? 0.32f : 0.20f);
                        // All dots vanish once tP>1.4, which is 0.84 s after collect. fIn*2 fades
                        // them in over the first half of the entry ramp.
                        dot.color = (passed ? Color.white : RingColor).WithA((passed ? 0.9f : 0.5f * blink) * (used && tP > 1.4f ? 0f : 1f) * Mathf.Clamp01(fIn * 2f));
                    }
                    break;
                }
                case EntKind.GravityPortal:
                case EntKind.SizePortal:
                case EntKind.SwoopPortal:
                {
                    float spin = Gfx.EaseOutBack(fIn);
                    // Portals take 0.5 s to play their pass animation.
                    float used01 = used ? Mathf.Clamp01(age / 0.5f) : 0f;
                    float ph = e.Kind == EntKind.SizePortal ? 2.9f : 8.6f;   // curtain height: size portals are short, the rest span the corridor
                    // Only the height uses the entry ramp; the width swells to 1.4 as the portal
                    // is used.
                    ev.T.localScale = new Vector3(1f + used01 * 0.4f, Mathf.Max(0.001f, spin), 1f);

                    // A used portal fades only to 30%, not out.
                    float alive = 1f - used01 * 0.7f;
                    // The RGB comes from Configure's colour on the post; the alpha read here is
                    // discarded by each WithA below.
                    var pc = ev.S[1].color;
                    ev.S[0].transform.localScale = new Vector3(1.1f, 14.4f, 1f);   // halo
                    // The halo is placed in world space at y=0, so it stays centred even when a
                    // size portal's root sits on the path.
                    ev.S[0].transform.position = new Vector3(e.X, 0f, 0f);
                    ev.S[0].color = pc.WithA((0.06f + Kick * 0.04f) * alive);
                    // Posts sit at ±0.42 and span the curtain height; the field fills the 0.84
                    // between them.
                    ev.S[1].transform.localScale = new Vector3(0.1f, ph, 1f); ev.S[1].transform.localPosition = new Vector3(-0.42f, 0f, 0f);
                    ev.S[1].color = pc.WithA(0.95f * alive);
                    ev.S[2].transform.localScale = new Vector3(0.1f, ph, 1f); ev.S[2].transform.localPosition = new Vector3(0.42f, 0f, 0f);
                    ev.S[2].color = pc.WithA(0.95f * alive);
                    ev.S[6].transform.localScale = new Vector3(0.84f, ph, 1f); ev.S[6].transform.localPosition = Vector3.zero;   // field between the posts
                    ev.S[6].color = pc.WithA((0.1f + Kick * 0.06f) * alive);
                    if (e.Kind == EntKind.SwoopPortal)
                    {
                        // Swoop: three chevrons; on the max side they tilt ±45° and sway.
                        bool max = e.A > 0.5f;
                        for (int i = 0; i < 3; i++)
                        {
                            var ch = ev.S[3 + i].transform; ev.S[3 + i].enabled = true;
                            // Each chevron's phase is offset by a third of a cycle, at 1.5 cycles
                            // per second.
                            float ph2 = Mathf.Repeat(Now * 1.5f + i / 3f, 1f);
                            // On the max side the sway alternates sign per chevron and grows from
                            // 0.08 to 0.16 over each cycle; otherwise there is none.
                            float sway = max ? ((i % 2 == 0 ? -0.08f : 0.08f) * (1f + ph2)) : 0f;
                            // The chevrons stack at y = -2, 0 and 2.
                            ch.localPosition = new Vector3(sway, (i - 1) * 2f, 0f);
                            ch.localRotation = Quaternion.Euler(0, 0, max ? (i % 2 == 0 ? 45f : -45f) : 0f);
                            ch.localScale = Vector3.one * 0.44f;
                            // Alpha peaks at 1.0 mid-cycle and drops to 0.6 at the cycle's ends.
                            ev.S[3 + i].color = pc.WithA((0.6f + 0.4f * Mathf.Sin(ph2 * Mathf.PI)) * alive);
                        }
                    }
                    else if (e.Kind == EntKind.GravityPortal)
                    {
                        // Three chevrons flowing along the curtain toward the gravity it switches to.
                        bool up = e.A < 0f;
                        for (int i = 0; i < 3; i++)
                        {
                            var ch = ev.S[3 + i].transform; ev.S[3 + i].enabled = true;
                            float flow = Mathf.Repeat(Now * 1.5f + i / 3f, 1f);
                            // Base rows at -2.2, 0 and 2.2, each drifting up to 0.5 toward the new
                            // gravity.
                            float dy = (i - 1) * 2.2f + (up ? 1f : -1f) * flow * 0.5f;
                            ch.localPosition = new Vector3(0f, dy, 0f);
                            ch.localRotation = Quaternion.Euler(0, 0, up ? 90f : -90f);
                            ch.localScale = Vector3.one * 0.42f;
                            // Alpha is 1 at mid-flow and 0.4 at the wrap points, which softens the
                            // jump back.
                            ev.S[3 + i].color = pc.WithA((1f - Mathf.Abs(flow - 0.5f) * 1.2f) * alive);
                        }
                    }
                    else
                    {
                        // Size: two opposed arrows, pointing inward for mini and outward otherwise.
                        bool min = e.A > 0.5f;
                        for (int i = 0; i < 3; i++)
                        {
                            var ch = ev.S[3 + i].transform;
                            // Only two arrows are shown; the third slot is disabled.
                            ev.S[3 + i].enabled = i < 2;
                            float dir = i == 0 ? -1f : 1f;
                            float off = Mathf.Repeat(Now * 1.8f, 1f) * 0.12f;
                            // dir is -1 for the left arrow and +1 for the right; o flips it for
                            // mini. For mini, the left arrow gets o=+1 (0°) and the right gets
                            // 180°, so the two face each other.
                            float o = min ? -dir : dir;
                            // Each arrow slides by up to 0.12 on every 1/1.8 s cycle, toward the
                            // centre for mini and away from it otherwise.
                            ch.localPosition = new Vector3(dir * (0.24f + (min ? -off : off)), 0f, 0f);
                            ch.localRotation = Quaternion.Euler(0, 0, o > 0 ? 0f : 180f);
                            ch.localScale = Vector3.one * (min ? 0.34f : 0.42f);
                            ev.S[3 + i].color = pc.WithA(0.9f * alive);
                        }
                    }
                    break;
                }
                case EntKind.SpeedPortal:
                {
                    float spin = Gfx.EaseOutBack(fIn);
                    // The gear comes from B, clamped to 0..3; Wanted gives no visual to portals
                    // with B<0.
                    int g = Mathf.Clamp((int)e.B, 0, 3);
                    float used01 = used ? Mathf.Clamp01(age / 0.5f) : 0f;
                    float alive = 1f - used01;
                    ev.T.localScale = Vector3.one * Mathf.Max(0.001f, spin * (1f + used01 * 0.3f));
                    var pc = Color.white;
                    ev.S[0].transform.localScale = new Vector3(1.6f, 14.4f, 1f); ev.S[0].transform.position = new Vector3(e.X, 0, 0);
                    ev.S[0].color = pc.WithA(0.14f * alive);
                    for (int i = 0; i < 2; i++)   // tall posts either side
                    {
                        ev.S[5 + i].transform.localPosition = new Vector3(i == 0 ? -0.62f : 0.62f, 0f, 0f);
                        ev.S[5 + i].transform.localScale = new Vector3(0.07f, 8.6f, 1f);
                        ev.S[5 + i].color = pc.WithA(0.85f * alive);
                    }
                    // The run shows 1 to 4 chevrons.
                    int shown = g + 1;   // the chevron run grows with the speed tier
                    for (int i = 0; i < 4; i++)
                    {
                        var ch = ev.S[1 + i]; ch.enabled = i < shown;
                        // Centres the run: with 3 chevrons shown the offsets are -0.32, 0 and
                        // 0.32.
                        float off = (i - (shown - 1) * 0.5f) * 0.32f;   // centred run
                        // Each chevron lags the previous by a quarter cycle at 3 cycles per
                        // second, so brightness (1 down to 0.55) ripples along the run.
                        float ph = Mathf.Repeat(Now * 3f - i * 0.25f, 1f);
                        ch.transform.localPosition = new Vector3(off, 0, 0);
                        // Tag<0 turns the chevrons 180°.
                        ch.transform.localRotation = Quaternion.Euler(0, 0, e.Tag < 0 ? 180f : 0f);
                        ch.transform.localScale = Vector3.one * 1f;
                        ch.color = Color.white.WithA((0.55f + 0.45f * (1f - ph)) * alive);
                    }
                    break;
                }
                case EntKind.Note:
                {
                    // A collected note hides its visual but stays live, so it is not returned to
                    // the pool here.
                    if (used) { ev.Go.SetActive(false); break; }     // collected: gone
                    // Reactivated every frame, so a note hidden above reappears if its used flag
                    // clears while it is still live.
                    ev.Go.SetActive(true);
                    float spin = Gfx.EaseOutBack(fIn);
                    // The note bobs ±0.05 once per beat.
                    float wob = Mathf.Sin(BeatPhase * Mathf.PI * 2f) * 0.05f;
                    ev.T.position = new Vector3(e.X, e.Y + wob, 0);
                    ev.T.localScale = Vector3.one * Mathf.Max(0.001f, spin);
                    ev.S[0].transform.localScale = Vector3.one * 1.1f;  // soft aura
                    ev.S[0].color = Pal.Primary.WithA(0.28f);
                    ev.S[1].transform.localScale = Vector3.one * 0.24f; // diamond gem, white core
                    ev.S[1].color = Color.Lerp(Pal.Primary, Color.white, 0.6f);
                    break;
                }
                case EntKind.Coin:
                {
                    // Unlike Note, nothing here reactivates a hidden coin; only Acquire does.
                    if (used) { ev.Go.SetActive(false); break; }
                    float spin = Gfx.EaseOutBack(fIn);
                    ev.T.localScale = Vector3.one * Mathf.Max(0.001f, spin);
                    // |cos| at 2.6 rad/s narrows and widens the face. The 0.12 floor on the width
                    // keeps the coin visible when it is edge-on.
                    float flip = Mathf.Abs(Mathf.Cos(Now * 2.6f));   // pseudo-3D spin
                    ev.S[0].transform.localScale = Vector3.one * 2.2f;
                    ev.S[0].color = CoinColor.WithA(0.5f + Kick * 0.2f);
                    ev.S[1].transform.localScale = new Vector3(0.92f * Mathf.Max(0.12f, flip), 0.92f, 1);
                    ev.S[1].color = Color.Lerp(CoinColor, Color.white, flip * 0.35f);
                    // The ring grows from 1.15 to 1.55 and fades out across each beat.
                    ev.S[2].transform.localScale = Vector3.one * (1.15f + BeatPhase * 0.4f);   // beat ring
                    ev.S[2].color = CoinColor.WithA(1f - BeatPhase);
                    break;
                }
                case EntKind.Checkpoint:
                {
                    // Follows ShowCheckpoints every frame, including for visuals acquired before
                    // the setting changed.
                    ev.Go.SetActive(ShowCheckpoints);
                    ev.S[0].transform.localScale = new Vector3(0.5f, 14.4f, 1f);
                    ev.S[0].transform.position = new Vector3(e.X, 0, 0);
                    // A used checkpoint dims its beam and gem.
                    ev.S[0].color = BigColor.WithA(used ? 0.05f : 0.14f);
                    ev.S[1].transform.localScale = Vector3.one * 0.42f;   // spinning gem
                    ev.S[1].transform.localRotation = Quaternion.Euler(0, 0, Now * 90f);
                    ev.S[1].color = BigColor.WithA(used ? 0.35f : 1f);
                    break;
                }
                case EntKind.Finish:
                    // The finish stands at y=0, whatever its e.Y.
                    ev.T.position = new Vector3(e.X, 0f, 0f);
                    ev.S[0].transform.localScale = new Vector3(6f, 14.4f, 1f);
                    ev.S[0].color = Color.white.WithA(0.35f + Kick * 0.2f);
                    ev.S[1].transform.localScale = new Vector3(1.2f, 14.4f, 1f);
                    ev.S[1].color = Color.white.WithA(0.9f);
                    break;
            }
        }

        // Gate: two glass halves above and below the opening, sliding in from outside as the gate
        // enters and flashing on hits and drops.
        void AnimateGate(EV ev, float ease, float f, float pop)
        {
            var e = ev.E;
            // The halves start 4 units apart from their resting place at ease 0 and close in as
            // ease reaches 1.
            float outward = (1f - ease) * 4f;                 // slide in from open
            // The gate's width is e.B; a full pop widens it by 14%.
            float pinch = e.B * (1f + pop * 0.14f);           // hit: the gate widens slightly
            // Drop flash: a bell curve in time, delayed 0.02 s per unit the gate lies ahead of the
            // bird. A gate 10 units ahead peaks at 0.8 when dropAge is 0.2, with a 0.07 s width.
            // It applies only to non-classic looks within 1.5 s of a drop.
            if (!Look.Classic && dropAge < 1.5f)              // drop: a flash sweeping outward from the bird
            { float delay = Mathf.Max(0f, e.X - BirdX) * 0.02f; float u = (dropAge - delay) / 0.07f;
                pop = Mathf.Max(pop, Mathf.Exp(-u * u) * 0.8f); }
            // The opening spans e.Y±e.A, and each half reaches out to ±6.5. With Y=1 and A=1.5,
            // the top edge is 2.5 (extent 4.0) and the bottom edge is -0.5 (extent 6.0).
            float topY = e.Y + e.A, botY = e.Y - e.A, h = 6.5f;
            for (int k = 0; k < 2; k++)
            {
                bool up = k == 0;
                float edge = up ? topY : botY;
                float ext = up ? (h - topY) : (botY + h);
                var half = ev.P[k];
                // A half with under 0.05 of extent is hidden rather than drawn paper-thin.
                if (ext < 0.05f) { half.gameObject.SetActive(false); continue; }
                half.gameObject.SetActive(true);
                float side = up ? 1f : -1f;
                float push = outward * side;
                // Positions are local to the root, which is placed at e.GateY(SongT) at the end.
                // Subtracting e.Y shifts the halves by however far GateY moves the gate. In the
                // example above, the top half's centre is 2.5+2.0-1=3.5 once slid in.
                half.localPosition = new Vector3(0f, edge + side * ext * 0.5f + push - e.Y, 0f);
                // Glow is sized a little bigger than the glass panel; both span the half's extent.
                int baseIx = k * 6;
                var glow = ev.S[baseIx]; var glass = ev.S[baseIx + 1]; var spine = ev.S[baseIx + 2];
                var outline = ev.S[baseIx + 3]; var cap = ev.S[baseIx + 4]; var capGlow = ev.S[baseIx + 5];
                glow.size = new Vector2(pinch + 0.5f, ext + 0.5f);
                glass.transform.localScale = new Vector3(pinch, ext, 1f);
                spine.size = new Vector2(0.05f, Mathf.Max(0.01f, ext - 0.4f));
                spine.transform.localPosition = new Vector3(0f, side * 0.2f, 0f);
                outline.size = new Vector2(pinch, ext);   // same size as the glass
                // The cap sits 0.05 inside the opening edge; for the top half that is -ext/2+0.05.
                float capY = -side * ext * 0.5f + side * 0.05f;   // just inside the edge at the opening
                cap.transform.localPosition = new Vector3(0f, capY, 0f);
                cap.transform.localScale = new Vector3(pinch * 0.9f, 0.045f + pop * 0.05f, 1f);
                capGlow.transform.localPosition = new Vector3(0f, -side * ext * 0.5f, 0f);   // its own glow stays AT the edge
                capGlow.transform.localScale = new Vector3(pinch * 1.8f, 0.45f + pop * 0.5f, 1f);
                float fin = f;   // echo-only: gates fade in within EchoReach of the bird
                // In echo-only mode a gate is fully shown up to EchoReach-0.6 ahead of the bird
                // and hidden beyond EchoReach. With EchoReach 8, a gate 7.7 ahead gets 0.5.
                if (EchoOnly) fin *= Mathf.Clamp01((EchoReach - (e.X - BirdX)) / 0.6f);
                // Nightfall or Blink cuts the glow to a quarter; the glass below also darkens 88%
                // toward black.
                glow.color = Pal.Primary.WithA((0.1f + Drive * 0.1f + pop * 0.3f) * fin * ((Nightfall || Blink) ? 0.25f : 1f));
                glass.color = (Nightfall || Blink) ? Color.Lerp(Pal.Primary, Color.black, 0.88f).WithA(fin) : Pal.Primary.WithA(fin);
                // The property block is shared with the boundary glass, so size, cap side (0 top,
                // 1 bottom) and pop are rewritten before each half's SetPropertyBlock.
                glassBlock.SetVector(SizeId, new Vector4(pinch, ext, 0f, 0f));
                glassBlock.SetFloat(CapId, k == 0 ? 0f : 1f);
                glassBlock.SetFloat(PopId, pop * 0.8f);
                glass.SetPropertyBlock(glassBlock);
                spine.enabled = false;   // unused
                outline.color = Color.Lerp(Pal.Primary, Color.white, 0.3f + pop * 0.6f).WithA(0.22f * fin);
                cap.color = Color.Lerp(Pal.Primary, Color.white, 0.75f + pop * 0.25f).WithA(fin);
                capGlow.color = Pal.Primary.WithA((0.20f + Drive * 0.12f + pop * 0.4f) * fin);
            }
            // Placed last; the half positions above are relative to this point.
            ev.T.position = new Vector3(e.X, e.GateY(SongT), 0f);
        }
    }
}

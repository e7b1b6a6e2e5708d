using System;
using System.Collections.Generic;

namespace Renrovia
{
    /// <summary>
    /// Shared per-step flight sim: portals, pickups, collisions and autopilot go through Advance.
    /// </summary>
    public sealed class RunSim
    {
        public readonly Level Level;
        public Bird Bird;
        public int Step;
        public bool Alive, Finished;
        /// <summary>World autopilot: the level plays itself.</summary>
        public bool Autopilot;
        /// <summary>Local autopilot: auto before this step, then handed to the caller.</summary>
        public int AutoUntil;
        public bool Invincible;

        public readonly bool[] Used;
        /// <summary>Optional de-dup map between two sims in the same track so a note is not given twice.</summary>
        public bool[] Shared;

        /// <summary>Notes collected this attempt.</summary>
        public int Notes;
        public int Combo, BestCombo;
        /// <summary>Bitmask of coins collected.</summary>
        public int CoinMask;
        /// <summary>Gates passed this attempt.</summary>
        public int GatesPassed;
        /// <summary>Taps and swoop presses that flapped this attempt.</summary>
        public int Flaps;
        /// <summary>Tight gate passes while not on autopilot.</summary>
        public int NearMisses;
        /// <summary>Maximum random ticks a hold edge may trail the plan. 0 = exact input.</summary>
        public int HoldJitter;
        public System.Random HoldRng;

        public bool Held => Bird.Held;
        public readonly List<SimEvent> Events = new List<SimEvent>(64);
        public int DeathEnt = -1;
        int holdLag;           // ticks the simulated finger trails the plan. Negative = ahead.

        int tapPtr, eventPtr, scanLo;

        public RunSim(Level level)
        {
            Level = level;
            Used = new bool[level.Ents.Count];
        }

        public bool IsAuto => Autopilot || Step < AutoUntil;

        public void Reset(int startStep, int autoUntil)
        {
            Step = Math.Max(0, startStep);
            Bird = Level.PlannedState(Step);
            Alive = true;
            Finished = false;
            Autopilot = false;
            AutoUntil = autoUntil;
            DeathEnt = -1;
            Events.Clear();
            // Entities before the start step are marked used so a mid-level start neither collects
            // them nor reports them as missed.
            for (int i = 0; i < Used.Length; i++) Used[i] = Level.Ents[i].Step < Step;
            tapPtr = Level.TapLowerBound(Step);
            eventPtr = Level.LowerBound(Step);
            // The miss scan trails 400 steps behind, so it has to start that far back to still see
            // notes just before the start step.
            scanLo = Level.LowerBound(Step - 400);
            Notes = 0; Combo = 0; BestCombo = 0;
            GatesPassed = 0; Flaps = 0; NearMisses = 0;
        }

        /// <summary>Checkpoint respawn. The streak is reset.</summary>
        public void Recover(int step)
        {
            Step = Math.Max(0, Math.Min(step, Level.PathY.Length - 1));
            Bird = Level.PlannedState(Step);
            Alive = true;
            DeathEnt = -1;
            Combo = 0;
            Events.Clear();
            // A respawn behind the death step flies that stretch again: the planned taps, portals
            // and rings from here on are live once more, while the notes and coins taken keep
            // their count.
            tapPtr = Level.TapLowerBound(Step);
            eventPtr = Level.LowerBound(Step);
            scanLo = Math.Min(scanLo, Level.LowerBound(Step - 400));
            for (int i = eventPtr; i < Used.Length; i++)
                if (Level.Ents[i].Kind != EntKind.Note && Level.Ents[i].Kind != EntKind.Coin) Used[i] = false;
        }

        public float X => (float)Level.XAtStep(Step);

        public void Advance(bool tap) { Advance(tap, null); }
        /// <param name="held">null = use the plan. true/false = override (Live reads real input).</param>
        public void Advance(bool tap, bool? held)
        {
            if (!Alive) return;
            int s = Step;
            var ents = Level.Ents;
            bool auto = IsAuto;

            // Planned tap on this step; skip every tap up to now.
            bool tapHere = tapPtr < Level.TapSteps.Count && Level.TapSteps[tapPtr] == s;
            while (tapPtr < Level.TapSteps.Count && Level.TapSteps[tapPtr] <= s) tapPtr++;
            // Autopilot discards the caller's tap; tapPtr has already moved past this step either
            // way.
            if (auto) tap = tapHere;   // autopilot taps only where the plan taps

            // Finger lag. Only while not on autopilot and following the planned hold.
            bool holdTarget;
            if (auto || held == null)
            {
                // Lag is re-rolled only on steps where the planned hold changes, so one offset
                // applies until the next edge. With HoldJitter 3, Next(-3, 4) yields -3..3:
                // negative reads the plan ahead, positive trails it.
                if (!auto && HoldRng != null && HoldJitter > 0 &&
                    Level.PlannedHeld(s) != Level.PlannedHeld(s - 1))
                    holdLag = HoldRng.Next(-HoldJitter, HoldJitter + 1);

                // Autopilot always reads the plan for this exact step; a held override skips this
                // branch and ignores the lag entirely.
                holdTarget = Level.PlannedHeld(auto ? s : s - holdLag);

                // Inside a swoop the finger follows the path: well below it holds, well above it lets go.
                if (!auto && Bird.SwoopV > 0 && s < Level.PathY.Length)
                {
                    // Multiplying by Grav flips the sign under reversed gravity, so "below the
                    // path" means the same to the finger either way up.
                    double d = (Bird.Y - Level.PathY[s]) * Bird.Grav;
                    if (d < -0.32) holdTarget = true;
                    else if (d > 0.32) holdTarget = false;
                }
            }
            else holdTarget = held.Value;

            float x0 = (float)Level.XAtStep(s);

            // Portals, pickups and rings change the flight before this step resolves.
            while (eventPtr < ents.Count && ents[eventPtr].Step <= s)
            {
                var e = ents[eventPtr];
                // Entities whose step was skipped are passed over for good, since eventPtr only
                // moves forward.
                if (!Used[e.Index] && e.Step == s)
                {
                    switch (e.Kind)
                    {
                        case EntKind.GravityPortal:
                            if (Bird.Grav != (int)e.A) Flight.FlipGravity(ref Bird, (int)e.A);
                            Used[e.Index] = true; Push(SimEventType.Gravity, e, x0); break;
                        case EntKind.SizePortal:
                            Bird.Mini = e.A > 0.5f;
                            Used[e.Index] = true; Push(SimEventType.Size, e, x0); break;
                        case EntKind.SpeedPortal:
                        {
                            // An Amp of zero or less means the default amplitude of 1.
                            double amp = e.Amp > 0 ? e.Amp : 1;
                            Flight.SetSpeedG(ref Bird, Flight.GFor(e.A, Level.Map.Beat, amp), amp);
                            Used[e.Index] = true; Push(SimEventType.Speed, e, x0); break;
                        }
                        case EntKind.SwoopPortal:
                            // The finger keeps its real state, so leaving a run hands back exactly
                            // what the player is holding.
                            if (e.A > 0.5f) Flight.EnterSwoop(ref Bird, Level.Map.Beat, holdTarget);
                            else            Flight.ExitSwoop(ref Bird);
                            Used[e.Index] = true; Push(SimEventType.Swoop, e, x0); break;
                        case EntKind.Ring:
                            // A ring fires only if the bird overlaps it on its own step; if it
                            // misses, the ring stays unused but is never checked again.
                            if (Math.Abs(Bird.Y - e.Y) <= e.A + Flight.Radius(Bird.Mini))
                            {
                                Flight.Flap(ref Bird, Flight.RingLaunch(in Bird, Level.Map.Beat, e.Y));
                                Used[e.Index] = true; Push(SimEventType.Ring, e, x0);
                            }
                            break;
                        case EntKind.Gate:
                            // Reaching the gate's step counts it; a tight pass is a near miss.
                            Used[e.Index] = true;
                            GatesPassed++;
                            Push(SimEventType.GatePass, e, x0);
                            // IsAuto is read again here, not the cached auto; both read the same
                            // Step so the result matches. The margin is the gap left between bird
                            // and gate edge: under 0.32 counts as a near miss.
                            if (e.A - Math.Abs((float)Bird.Y - e.Y) - (float)Flight.Radius(Bird.Mini) < 0.32f && !IsAuto)
                            {
                                NearMisses++;
                                Events.Add(new SimEvent { Type = SimEventType.NearMiss, Ent = e.Index, Step = s, X = e.X,
                                                          Y = Bird.Y > e.Y ? e.Y + e.A : e.Y - e.A });
                            }
                            break;
                        case EntKind.Checkpoint:
                            Used[e.Index] = true; Push(SimEventType.Checkpoint, e, x0); break;
                        case EntKind.Finish:
                            Used[e.Index] = true; Finished = true; Push(SimEventType.Finish, e, x0); break;
                    }
                }
                eventPtr++;
            }

            // In a swoop the hold follows the target and taps are ignored.
            if (Bird.SwoopV > 0)
            {
                // Each change of hold in a swoop is logged as a Flap event, but only presses add
                // to Flaps.
                if (holdTarget != Bird.Held)
                {
                    Bird.Held = holdTarget;
                    if (holdTarget) Flaps++;
                    Events.Add(new SimEvent { Type = SimEventType.Flap, Ent = -1, Step = s, X = x0, Y = (float)Bird.Y });
                }
                // Taps are dropped inside a swoop, so orbs cannot pop there.
                tap = false;
            }

            // Orb: pops on the tap itself when one is in reach.
            if (tap)
            {
                Flaps++;
                Ent hit = null;
                // Only orbs within 120 steps either side are checked, and the first one in reach
                // wins.
                for (int i = Level.LowerBound(s - 120); i < ents.Count && ents[i].Step <= s + 120; i++)
                {
                    var e = ents[i];
                    if (e.Kind != EntKind.Orb || Used[e.Index]) continue;
                    float ox = e.X - x0, oy = e.Y - (float)Bird.Y;
                    // The extra 0.15 makes orbs a little easier to hit than their drawn size.
                    float rr = e.A + (float)Flight.Radius(Bird.Mini) + 0.15f;
                    if (ox * ox + oy * oy <= rr * rr) { hit = e; break; }
                }
                if (hit != null)
                {
                    Used[hit.Index] = true;
                    // An orb gives 1.5 times the normal flap velocity.
                    Flight.Flap(ref Bird, Flight.FlapVelocity(Level.Map.Beat, in Bird) * Flight.OrbMultiplier);
                    Push(SimEventType.Orb, hit, x0);
                }
                else
                {
                    Flight.Flap(ref Bird, Flight.FlapVelocity(Level.Map.Beat, in Bird));
                    Events.Add(new SimEvent { Type = SimEventType.Flap, Ent = -1, Step = s, X = x0, Y = (float)Bird.Y });
                }
            }

            // In no-tap zones outside a swoop the hold follows the target.
            byte zone = Level.ZoneAt(s);
            // Bit 4 of the zone marks a no-tap zone; outside a swoop the hold is set straight from
            // the target there.
            if ((zone & Flight.ZoneGlide) != 0 && Bird.SwoopV <= 0) Bird.Held = holdTarget;
            Flight.Integrate(ref Bird, zone, Level.WireAt(s));
            // Step advances before collisions, so every check below uses the position after
            // integration.
            Step = s + 1;

            x0 = (float)Level.XAtStep(Step);
            float by = (float)Bird.Y;
            float br = (float)Flight.Radius(Bird.Mini);
            // The floor and ceiling sit at ±4.3, measured to the bird's edge and not its centre.
            bool crashed = by + br > Flight.Ceiling || by - br < Flight.Floor;   // ceiling / floor

            // Notes left behind are missed.
            while (scanLo < ents.Count && ents[scanLo].Step < Step - 400)
            {
                var e = ents[scanLo];
                if (e.Kind == EntKind.Note && !Used[e.Index] && (Shared == null || !Shared[e.Index]))
                {
                    Used[e.Index] = true;
                    // Misses during autopilot leave the streak alone.
                    if (!auto) Combo = 0;
                    Push(SimEventType.NoteMissed, e, x0);
                }
                scanLo++;
            }

            // Every entity from 400 steps behind to 400 steps ahead is tested. Later hits
            // overwrite DeathEnt, so the last entity hit is the one reported.
            for (int i = scanLo; i < ents.Count; i++)
            {
                var e = ents[i];
                if (e.Step > Step + 400) break;
                float dx = x0 - e.X;

                switch (e.Kind)
                {
                    case EntKind.Gate:
                    {
                        float half = e.B * 0.5f;
                        if (Math.Abs(dx) > half + br) break;
                        float gy = e.GateY(Flight.ToTime(Step));
                        float top = gy + e.A, bot = gy - e.A;
                        // cx clamps the bird's x onto the gate's width, so ox is the horizontal
                        // distance to the nearest point of the bars.
                        float cx = Math.Max(e.X - half, Math.Min(x0, e.X + half));
                        float ox = x0 - cx;
                        // ty and bb are the nearest y on the top and bottom bars. Inside the gap
                        // both give a non-zero distance, so only overlapping a bar edge counts as
                        // a hit.
                        float ty = Math.Max(by, top), bb = Math.Min(by, bot);
                        if (ox * ox + (by - ty) * (by - ty) < br * br || ox * ox + (by - bb) * (by - bb) < br * br)
                        { crashed = true; DeathEnt = e.Index; }
                        break;
                    }
                    case EntKind.Saw:
                    {
                        if (Math.Abs(dx) > e.A + e.Amp + br) break;
                        e.SawPos(Flight.ToTime(Step), out float sx, out float sy);
                        dx = x0 - sx; float dy = by - sy;
                        // The 0.86 factor shrinks the saw's hitbox to less than its full radius A.
                        float r = e.A * 0.86f + br;
                        if (dx * dx + dy * dy < r * r) { crashed = true; DeathEnt = e.Index; }
                        break;
                    }
                    case EntKind.Bolt:
                    {
                        // A bolt is live for 6 steps either side of its own step and spans ±A
                        // around its y.
                        if (Math.Abs(Step - e.Step) <= Flight.BoltWindow &&
                            Math.Abs(by - e.Y) < e.A + br) { crashed = true; DeathEnt = e.Index; }
                        break;
                    }
                    case EntKind.Note:
                    case EntKind.Coin:
                    {
                        if (Used[e.Index] || (Shared != null && Shared[e.Index])) break;
                        if (Math.Abs(dx) > e.A + br + 0.2f) break;
                        float ddy = by - e.Y;
                        // Pickups get a 0.12 margin; the 0.2 in the line above is a looser x-only
                        // pre-check.
                        float rr = e.A + br + 0.12f;
                        if (dx * dx + ddy * ddy >= rr * rr) break;
                        Used[e.Index] = true;
                        // Marking Shared keeps a second sim on the same track from collecting this
                        // note or coin again.
                        if (Shared != null) Shared[e.Index] = true;
                        if (e.Kind == EntKind.Note)
                        {
                            Notes++; Combo++; if (Combo > BestCombo) BestCombo = Combo;
                            Push(SimEventType.Note, e, x0);
                        }
                        else { CoinMask |= 1 << e.Tag; Push(SimEventType.Coin, e, x0); }
                        break;
                    }
                }
            }

            // With Invincible set, hits still set DeathEnt but the bird does not die.
            if (crashed && !Invincible)
            {
                Alive = false;
                Events.Add(new SimEvent { Type = SimEventType.Death, Ent = DeathEnt, Step = Step, X = x0, Y = by });
            }
        }

        void Push(SimEventType type, Ent e, float x)
        {
            // Events record the entity's own position, not the bird's, while Step is the sim's
            // current step, which is already one ahead for post-move pickups.
            Events.Add(new SimEvent { Type = type, Ent = e.Index, Step = Step, X = e.X, Y = e.Y });
        }
    }
}

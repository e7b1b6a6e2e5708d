/*
 * Pins the dove's physics through Flight's static step functions, each acting on a Bird passed by
 * ref. A test builds a Bird, applies one event (a flap, a gravity flip, a zone, a wire, a ring, a
 * speed change or a swoop), then calls Integrate a set number of times and reads Y and Vy. Time is
 * counted in whole steps of Flight.Step, so durations are step counts times Step, and ToStep turns
 * seconds into steps. The expected numbers are written in beats, which tie the physics to the
 * song's tempo.
 */
using Renrovia;
using Xunit;

namespace Renrovia.Tests
{
    public class FlightTests
    {
        // Steps a flap from rest at y = 0 until the dove is back down; returns the air time in s.
        static double HopSeconds(double beat, bool mini, int grav)
        {
            // G comes from Flight.GFor at the reference speed and this beat, so the same G sizes
            // both the flap and the fall that follows.
            var b = new Bird { Grav = grav, Mini = mini, G = Flight.GFor(Flight.RefSpeed, beat) };
            Flight.Flap(ref b, Flight.FlapVelocity(beat, in b));
            int steps = 0;
            // The do-while runs at least one step, which is needed because the dove starts at y =
            // 0, where the condition is already false. Y × grav > 0 means the dove is still on the
            // far side of 0 from its gravity, above under normal gravity and below under flipped.
            // The 10000-step cap ends a hop that never comes back.
            do { Flight.Integrate(ref b); steps++; } while (b.Y * grav > 0 && steps < 10000);
            return steps * Flight.Step;
        }

        /// <summary>
        /// Expected air time is beat × beats to two decimals. For example, a 0.3 s beat is felt as
        /// double time, so the hop lasts 0.3 × 2 = 0.6 s. A mini dove at 0.6 s hops for 0.3 s.
        /// </summary>
        [Theory]
        [InlineData(0.6, false, 1, 1.0)]
        [InlineData(0.3, false, 1, 2.0)]    // under 0.375 s a beat is felt as double-time
        [InlineData(0.6, false, -1, 1.0)]   // flipped gravity mirrors the hop
        [InlineData(0.6, true, 1, 0.5)]     // a mini dove flaps at half strength
        public void Flap_IsAHopOfOneFeltBeat(double beat, bool mini, int grav, double beats)
        {
            Assert.Equal(beat * beats, HopSeconds(beat, mini, grav), 2);
        }

        /// <summary>
        /// A flap keeps whichever climb is faster in the direction away from gravity. Climbing at 2
        /// with a flap of 5 gives 5, while 8 stays 8. Under flipped gravity the signs turn, so -2
        /// becomes -5 and -8 stays -8.
        /// </summary>
        [Theory]
        [InlineData(1, 2.0, 5.0, 5.0)]      // slower climb: the flap sets the speed
        [InlineData(1, 8.0, 5.0, 8.0)]      // faster climb is kept
        [InlineData(-1, -2.0, 5.0, -5.0)]
        [InlineData(-1, -8.0, 5.0, -8.0)]
        public void Flap_NeverSlowsAFasterClimb(int grav, double vy, double flap, double expected)
        {
            var b = new Bird { Grav = grav, Vy = vy };
            Flight.Flap(ref b, flap);
            Assert.Equal(expected, b.Vy);
        }

        [Fact]
        public void GravityFlip_StopsTheDoveAndRampsGravityBackInOverTheHang()
        {
            // The dove is falling at -6 under normal gravity when gravity flips to -1.
            var b = new Bird { Grav = 1, Vy = -6 };
            Flight.FlipGravity(ref b, -1);
            Assert.Equal(0.0, b.Vy);
            Flight.Integrate(ref b);
            Assert.Equal(0.0, b.Vy);                       // no gravity at the start of the hang
            // With the first step above, this makes HangSteps steps in all, so the next step is
            // expected to add exactly one step of full gravity.
            for (int i = 1; i < Flight.HangSteps; i++) Flight.Integrate(ref b);
            double before = b.Vy;
            Flight.Integrate(ref b);
            Assert.Equal(Flight.Gravity * Flight.Step, b.Vy - before, 9);   // full gravity, pulling up
        }

        /// <summary>
        /// Each case starts from rest, and 2000 steps are taken as long enough to settle at
        /// terminal speed. The glide zone gives its slow sink only while held; released, it falls
        /// like open air.
        /// </summary>
        [Theory]
        [InlineData(0, false, 1, -Flight.MaxFall)]
        [InlineData(0, false, -1, Flight.MaxFall)]
        [InlineData(Flight.ZoneStoop, false, 1, -Flight.MaxFall * Flight.StoopFall)]
        [InlineData(Flight.ZoneGlide, true, 1, -Flight.GlideSink)]
        [InlineData(Flight.ZoneGlide, false, 1, -Flight.MaxFall)]   // glide only while held
        public void Fall_ReachesTheZonesTerminalSpeed(byte zone, bool held, int grav, double terminal)
        {
            var b = new Bird { Grav = grav, Held = held };
            for (int i = 0; i < 2000; i++) Flight.Integrate(ref b, zone);
            Assert.Equal(terminal, b.Vy, 9);
        }

        [Fact]
        public void Thermal_Lightens_Gravity()
        {
            var plain = new Bird { Grav = 1 };
            var lifted = new Bird { Grav = 1 };
            Flight.Integrate(ref plain, 0);
            Flight.Integrate(ref lifted, Flight.ZoneThermal);
            Assert.Equal(plain.Vy * Flight.ThermalLift, lifted.Vy, 12);
        }

        [Fact]
        public void Wire_CatchesAFallingDove_AndLetsARisingOneThrough()
        {
            const float wire = 1f;
            // The resting height on a wire is the wire's height plus the radius of a full-size
            // dove.
            double rest = wire + Flight.Radius(false);
            var falling = new Bird { Grav = 1, Y = rest + 0.01, Vy = -5 };
            Flight.Integrate(ref falling, 0, wire);
            Assert.Equal(rest, falling.Y, 6);
            Assert.Equal(0.0, falling.Vy);

            // Starting 0.05 below the wire and rising at 8, the dove is expected to pass through
            // and end above the resting height within 20 steps.
            var rising = new Bird { Grav = 1, Y = wire - 0.05, Vy = 8 };
            for (int i = 0; i < 20; i++) Flight.Integrate(ref rising, 0, wire);
            Assert.True(rising.Y > rest);

            var flipped = new Bird { Grav = -1, Y = rest + 0.01, Vy = -5 };
            Flight.Integrate(ref flipped, 0, wire);
            Assert.True(flipped.Y < rest);                  // no wire under flipped gravity
        }

        [Fact]
        public void Ring_LaunchesWithTheSpeedOfItsOwnLaunchAtTheDovesHeight()
        {
            double beat = Flight.RefBeat;
            var b = new Bird { Grav = 1, Y = 0 };
            // At the ring's own height the launch speed is the flap speed times RingMultiplier. A
            // ring 0.5 below the dove is expected to give the speed left after a climb of 0.5,
            // √(u² − 2·Gravity·0.5). A ring 50 below cannot reach the dove and gives 0.
            double u = Flight.FlapVelocity(beat, in b) * Flight.RingMultiplier;
            Assert.Equal(u, Flight.RingLaunch(in b, beat, 0), 9);
            Assert.Equal(System.Math.Sqrt(u * u - 2 * Flight.Gravity * 0.5), Flight.RingLaunch(in b, beat, -0.5), 9);
            Assert.Equal(0.0, Flight.RingLaunch(in b, beat, -50));   // the ring's launch never reaches the dove
        }

        [Theory]
        [InlineData(2.0, 1.0)]
        [InlineData(0.5, 2.0)]
        public void SpeedChange_KeepsTheClimbsShareOfTheTakeoff(double g, double slow)
        {
            double beat = Flight.RefBeat;
            var b = new Bird { Grav = 1, G = 1 };
            // The dove climbs at 40% of the flap speed. After SetSpeedG rescales gravity, Vy must
            // still be 40% of the new flap speed, whether gravity doubles or halves.
            b.Vy = 0.4 * Flight.FlapVelocity(beat, in b);
            Flight.SetSpeedG(ref b, g, slow);
            Assert.Equal(0.4, b.Vy / Flight.FlapVelocity(beat, in b), 9);
        }

        [Fact]
        public void Swoop_CoversOnePointOneUnitsPerHalfBeat_ThenHandsBackWithAHang()
        {
            double beat = 0.6;
            var b = new Bird { Grav = 1 };
            Flight.EnterSwoop(ref b, beat, held: true);
            // At a 0.6 s beat a half beat is 0.3 s, turned into whole steps.
            int steps = Flight.ToStep(beat / 2);
            for (int i = 0; i < steps; i++) Flight.Integrate(ref b);
            Assert.Equal(1.1, b.Y, 6);
            // Released, the swoop runs the other way for the same half beat and is expected to
            // bring the dove back from 1.1 to 0.
            Flight.EnterSwoop(ref b, beat, held: false);
            for (int i = 0; i < steps; i++) Flight.Integrate(ref b);
            Assert.Equal(0.0, b.Y, 6);
            // Leaving the swoop hands control back with a full hang and clears the swoop speed.
            Flight.ExitSwoop(ref b);
            Assert.Equal(Flight.HangSteps, b.Hang);
            Assert.Equal(0.0, b.SwoopV);
        }
    }
}

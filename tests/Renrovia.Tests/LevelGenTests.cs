using System.Collections.Generic;
using System.Linq;
using Renrovia;
using Xunit;

namespace Renrovia.Tests
{
    public class LevelGenTests
    {
        [Fact]
        public void SectionTiers_SetTheSpeed_AndEachSpeedPortalShowsItsTier()
        {
            LevelGen.Tier = 1; LevelGen.Featherweight = false; LevelGen.Mirror = false;
            var secs = new SectionData[4];
            for (int i = 0; i < 4; i++)
                secs[i] = new SectionData { name = "T" + i, startBar = i * 8, endBar = i * 8 + 8, style = "verse", tier = i };
            var map = new SongMap { title = "TIERS", bpm = 120, duration = 66, sections = secs,
                plan = new LevelPlanData { version = 1, source = "hand", finishBar = 30 } };

            Level level = LevelGen.Build(map, 20261113);

            var speeds = new List<double>();
            foreach (var s in level.Speeds) speeds.Add(System.Math.Round(s.Speed, 3));
            Assert.Equal(4, speeds.Count);
            for (int i = 1; i < speeds.Count; i++) Assert.True(speeds[i] > speeds[i - 1]);   // a higher tier flies faster
            var bands = new List<float>();
            foreach (var e in level.Ents) if (e.Kind == EntKind.SpeedPortal) bands.Add(e.B);
            Assert.Equal(new[] { 1f, 2f, 3f }, bands);
            // A section without a tier keeps its style's own speed.
            secs[2].tier = -1;
            Assert.Equal(8f, LevelGen.SectionSpeed(map, 2, ""));
        }

        /// <summary>A plan asking for bar 76 on a 60-bar song (a bar is 2 s) finishes on the song's
        /// last bar, and keeps its portals and drops there; a bar the audio ends on doesn't count.</summary>
        [Theory]
        [InlineData(120.5, 60)]
        [InlineData(120.0, 59)]
        public void MappedPlan_IsClampedToTheBarsOfTheSong(double duration, int finish)
        {
            var map = new SongMap { bpm = 120, duration = duration, plan = new LevelPlanData { version = 1, finishBar = 76,
                gravity = new[] { new PlanPortal { bar = 56, value = -1 }, new PlanPortal { bar = 58, value = 1 } },
                dropBars = new[] { 58 } } };

            LevelPlan plan = LevelPlan.For(map);

            Assert.Equal(finish, plan.FinishBar);
            Assert.Equal(new[,] { { 56, -1 }, { 58, 1 } }, plan.Gravity);
            Assert.Equal(new[] { 58 }, plan.DropBars);
        }

        /// <summary>A respawn at a checkpoint behind the death flies the stretch again: the gravity
        /// portal after it flips the dove once more, and the autopilot's taps carry it to the finish.</summary>
        [Fact]
        public void Respawn_AtAnEarlierCheckpoint_FliesItsPortalsAndTapsAgain()
        {
            LevelGen.Tier = 1; LevelGen.Featherweight = false; LevelGen.Mirror = false;
            Level level = LevelGen.Build(SongMap.Load("Levels/maps/flight_school"), 20261113);
            int flip = level.Ents.First(e => e.Kind == EntKind.GravityPortal).Step;
            int checkpoint = level.CheckpointSteps.Last(c => c < flip);
            var sim = new RunSim(level);
            sim.Reset(0, int.MaxValue);
            while (sim.Step < flip + 480) sim.Advance(false);

            sim.Recover(checkpoint);
            sim.Events.Clear();
            while (sim.Alive && !sim.Finished) sim.Advance(false);

            Assert.Contains(sim.Events, e => e.Type == SimEventType.Gravity && e.Step == flip);
            Assert.True(sim.Finished);
        }
    }
}

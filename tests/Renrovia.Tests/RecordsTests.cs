/*
 * Checks that RunStats.From copies a failed run's figures from the simulation. The default level
 * is flown by autopilot to half way, then without flaps until the dove dies. The fraction of the
 * finish step it reached is passed in as the percent. That percent is clamped to 0..1, and Doves
 * and Clean are left at their defaults.
 */
using Renrovia;
using Xunit;

namespace Renrovia.Tests
{
    public class RecordsTests
    {
        [Fact]
        public void RunStats_AreTakenFromTheSimWhenTheRunEnds()
        {
            LevelGen.Tier = 1; LevelGen.Featherweight = false; LevelGen.Mirror = false;
            SongMap map = LevelCatalog.LoadMap(LevelCatalog.Load().Get(LevelCatalog.DefaultId));
            Level level = LevelGen.Build(map, 20261113);
            // Autopilot to half way, then the player stops flapping and falls.
            var sim = new RunSim(level);
            // The second argument is the step where autopilot stops: half of FinishStep.
            sim.Reset(0, level.FinishStep / 2);
            // Events are cleared each step so they do not pile up over the run.
            while (sim.Alive && sim.Step < level.FinishStep) { sim.Advance(false); sim.Events.Clear(); }
            Assert.False(sim.Alive);
            Assert.True(sim.Notes > 0 && sim.Flaps > 0);

            float percent = (float)sim.Step / level.FinishStep;
            RunStats s = RunStats.From(sim, level, percent);
            Assert.Equal((sim.Notes, level.NoteCount, sim.BestCombo, sim.CoinMask, sim.Flaps, sim.NearMisses, percent),
                (s.Notes, s.NoteCount, s.BestStreak, s.CoinMask, s.Flaps, s.NearMisses, s.Percent));
            Assert.Equal((0, false), (s.Doves, s.Clean));   // the caller fills these in
            // Out-of-range percents clamp: 1.3 gives 1 and -0.2 gives 0.
            Assert.Equal(1f, RunStats.From(sim, level, 1.3f).Percent);
            Assert.Equal(0f, RunStats.From(sim, level, -0.2f).Percent);
        }
    }
}

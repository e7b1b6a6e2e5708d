using System;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    public class SongMapTests
    {
        // The default level as the game boots it: catalog entry, its map, the build seed, the
        // default difficulty cards (tier 1, no toggles).
        static (LevelEntry, SongMap, Level) BuildDefaultLevel()
        {
            LevelGen.Tier = 1; LevelGen.Featherweight = false; LevelGen.Mirror = false;
            LevelEntry entry = LevelCatalog.Load().Get(LevelCatalog.DefaultId);
            SongMap map = LevelCatalog.LoadMap(entry);
            return (entry, map, LevelGen.Build(map, 20261113));
        }

        [Fact]
        public void DefaultLevel_BuildsFromTheShippedMap_AndFliesToTheFinishOnAutopilot()
        {
            var (entry, map, level) = BuildDefaultLevel();
            Assert.Equal("bitrush", map.levelId);
            Assert.Equal(level.StepAtBar(LevelPlan.DefaultFinishBar), level.FinishStep);

            // As StepSim steps it under -autotest: from the first flap, autopilot all the way,
            // no held input.
            var sim = new RunSim(level);
            int start = level.TapSteps.Count > 0 ? level.TapSteps[0] : 0;
            sim.Reset(start, start + 1);
            sim.AutoUntil = int.MaxValue;
            while (sim.Alive && !sim.Finished && sim.Step < level.EndStep)
            {
                sim.Advance(false, false);
                sim.Events.Clear();
            }
            Assert.True(sim.Alive);
            Assert.True(sim.Finished);

            // The placeholder music lasts the whole map.
            AudioClip music = LevelCatalog.LoadMusic(entry);
            Assert.NotNull(music);
            Assert.True(music.length >= map.duration, $"music {music.length}s, map {map.duration}s");
        }

        static SongMap Sections(params int[] bounds)
        {
            var secs = new SectionData[bounds.Length - 1];
            for (int i = 0; i < secs.Length; i++)
                secs[i] = new SectionData { name = "S" + i, startBar = bounds[i], endBar = bounds[i + 1], style = "verse" };
            return new SongMap { bpm = 120, sections = secs };
        }

        [Theory]
        [InlineData(-3.0, 0)]    // pre-roll
        [InlineData(0.0, 0)]
        [InlineData(7.99, 0)]
        [InlineData(8.0, 1)]     // endBar is exclusive
        [InlineData(23.5, 2)]
        [InlineData(24.0, 2)]    // past the last section
        [InlineData(500.0, 2)]
        public void SectionIndexAtBar_FindsTheSectionAndClampsOutside(double bar, int expected)
        {
            SongMap map = Sections(0, 8, 16, 24);
            Assert.Equal(expected, map.SectionIndexAtBar(bar));
            Assert.Same(map.sections[expected], map.SectionAtBar(bar));
        }

        [Fact]
        public void Timing_PutsBarBeatAndSixteenthZeroAtTheOffset()
        {
            var map = new SongMap { bpm = 120, offset = 1.5 };   // beat 0.5 s, bar 2 s
            Assert.Equal(7.5, map.BarTime(3));
            Assert.Equal(3.0, map.ToBar(7.5));
            Assert.Equal(2.5, map.BeatTime(2));
            Assert.Equal(-0.5, map.ToBeat(1.25));
            Assert.Equal(0, map.SixteenthAt(1.5));
            Assert.Equal(-1, map.SixteenthAt(1.49));   // pre-roll stays on the grid
            Assert.Equal(5, map.SixteenthAt(1.5 + 5 * 0.125 + 0.01));
        }

        [Fact]
        public void SixteenthReaders_GiveZeroOutsideTheArraysAndWithoutThem()
        {
            var map = new SongMap { kick = new[] { 0.9f, 0.2f }, snare = new[] { 0.7f }, hat = new[] { 0.5f }, energy = new[] { 0.3f } };
            Assert.Equal(0.2f, map.Kick16(1));
            Assert.Equal(0.7f, map.Snare16(0));
            Assert.Equal(0.5f, map.Hat16(0));
            Assert.Equal(0.3f, map.Energy16(0));
            foreach (int i in new[] { -1, 2 })
            {
                Assert.Equal(0f, map.Kick16(i));
                Assert.Equal(0f, map.Snare16(i));
                Assert.Equal(0f, map.Hat16(i));
                Assert.Equal(0f, map.Energy16(i));
            }
            var bare = new SongMap();
            Assert.Equal(0f, bare.Kick16(0) + bare.Snare16(0) + bare.Hat16(0) + bare.Energy16(0));
        }

        [Fact]
        public void Load_GivesAFreshMapPerCall_AndNullForAMapThatIsNotThere()
        {
            SongMap a = SongMap.Load("Levels/bitrush_map"), b = SongMap.Load("Levels/bitrush_map");
            Assert.NotSame(a, b);
            a.sections[0].style = "drop";
            Assert.Equal("intro", b.sections[0].style);

            Assert.Null(SongMap.Load("Levels/no_such_map"));
        }
    }
}

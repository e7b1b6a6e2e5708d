using System.Collections.Generic;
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
    }
}

using System;
using System.IO;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    // A song's look as the game takes it: per map, for the world view and the palettes.
    public class SongLookTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory("renrovia-look-").FullName;

        public SongLookTests()
        {
            EngineLoop.Reset(home);
            Gfx.Init();
        }

        public void Dispose() { Directory.Delete(home, true); }

        // A generated (auto-planned) song of 32 bars at 120 BPM; each band is a function of the
        // sixteenth index.
        static SongMap AutoSong(string title, Func<int, float> kick, Func<int, float> snare, Func<int, float> hat)
        {
            const int n = 32 * 16;
            var map = new SongMap
            {
                title = title, bpm = 120, duration = 64,
                sections = new[]
                {
                    new SectionData { name = "Intro", startBar = 0, endBar = 8, style = "intro" },
                    new SectionData { name = "Verse", startBar = 8, endBar = 16, style = "verse" },
                    new SectionData { name = "Drop", startBar = 16, endBar = 24, style = "drop" },
                    new SectionData { name = "Outro", startBar = 24, endBar = 32, style = "outro" },
                },
                plan = new LevelPlanData { version = 1, source = "auto", finishBar = 32 },
                energy = new float[n], kick = new float[n], snare = new float[n], hat = new float[n],
            };
            for (int i = 0; i < n; i++)
            {
                map.energy[i] = 0.4f; map.kick[i] = kick(i); map.snare[i] = snare(i); map.hat[i] = hat(i);
            }
            return map;
        }

        // Kick on every beat, snare on the backbeat, quiet hats.
        static SongMap Driving() => AutoSong("NEON PULSE", i => i % 4 == 0 ? 1f : 0f, i => i % 8 == 4 ? 1f : 0f, i => 0.2f);
        // The same hits on every sixteenth: nothing sits on the grid.
        static SongMap Calm() => AutoSong("STILL AIR", i => 0.5f, i => 0.5f, i => 0.5f);

        // The world view as the game builds it, ticked once at the song time t with a full kick.
        WorldView View(SongMap map, double t)
        {
            Level level = LevelGen.Build(map, 20261113);
            var root = new GameObject("Game").transform;
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 5.4f;
            Fx.Create(root);
            var world = WorldView.Create(root, level, cam);
            world.Pal = SongLook.For(map).PaletteFor(map.SectionAtBar(map.ToBar(t)).style);
            world.Kick = 1f;
            world.Tick(0f, 0f, cam.orthographicSize, cam.aspect, t, 1f / 60f, new bool[level.Ents.Count], 0f, false);
            return world;
        }

        [Fact]
        public void DefaultLevel_WorldViewTakesTheClassicLook()
        {
            SongMap map = LevelCatalog.LoadMap(LevelCatalog.Load().Get(LevelCatalog.DefaultId));

            WorldView world = View(map, 10.0);

            Assert.Same(SongLook.For(map), world.Look);
            Assert.True(world.Look.Classic);
            Assert.Equal(SongLook.WeatherKind.None, world.Look.Weather);
            // The classic backdrop pumps with the kick as it is.
            Assert.Equal(1f, world.Drive);
            Palette drop = world.Look.PaletteFor("drop"), style = Palette.ForStyle("drop");
            Assert.Equal(style.Primary, drop.Primary);
            Assert.Equal(style.Top, drop.Top);
        }

        [Fact]
        public void DrivingSong_PumpsWithTheKick_CalmSongBreathesSlowly()
        {
            SongMap driving = Driving(), calm = Calm();

            WorldView loud = View(driving, 40.0), still = View(calm, 40.0);

            Assert.False(loud.Look.Classic);
            Assert.False(loud.Look.Calm);
            Assert.Equal(SongLook.WeatherKind.Embers, loud.Look.Weather);
            Assert.Equal(1f, loud.Drive);
            Assert.True(still.Look.Calm);
            Assert.Equal(SongLook.WeatherKind.Motes, still.Look.Weather);
            // A full kick, yet the calm song's drive stays on its slow sine (0..0.36).
            Assert.InRange(still.Drive, 0f, 0.36f);
        }

    }
}

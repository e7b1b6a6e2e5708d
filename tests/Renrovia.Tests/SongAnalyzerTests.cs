/*
 * Turns synthetic audio into song maps and checks what the game builds from them. Drum loops and a
 * rising tone are synthesised in memory at one sample rate. They go straight to
 * SongAnalyzer.Analyze for the band, section and failure checks, and through LevelGen.Build for
 * glide and thermal zones. For the full game path they are written as 16-bit WAV files and loaded
 * as a custom song. Each test gets its own temporary folder from the constructor; Dispose clears
 * CustomSong's static state before deleting the folder, so a loaded song never carries into the
 * next test's boot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Renrovia;
using UnityEngine;
using Xunit;

namespace Renrovia.Tests
{
    public class SongAnalyzerTests : IDisposable
    {
        const int Rate = 44100;
        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives every test its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "renrovia-songs-" + Guid.NewGuid().ToString("N"));

        public SongAnalyzerTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            CustomSong.Clear();
            Directory.Delete(dir, true);
        }

        /// <summary>What Boot does with `-customsong path` (RenroviaGame.Boot.cs), which a test can't put on
        /// the command line: it names the song after the file and starts the game's loading coroutine.</summary>
        static void StartCustomSong(string path)
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            // Game.Current must already exist, so callers boot the game first.
            RenroviaGame game = Game.Current;
            // Path and title are set before the state and the coroutine start, so the loading code
            // sees them from its first step; the title is the file name upper-cased, so "my click
            // track.wav" becomes "MY CLICK TRACK".
            typeof(RenroviaGame).GetField("customPath", Private).SetValue(game, path);
            typeof(RenroviaGame).GetField("customTitle", Private).SetValue(game, Path.GetFileNameWithoutExtension(path).ToUpperInvariant());
            FieldInfo state = typeof(RenroviaGame).GetField("customState", Private);
            // The state's enum type comes from the field itself, so the value is parsed by name.
            state.SetValue(game, Enum.Parse(state.FieldType, "Loading"));
            // Started on the game object, the coroutine advances with the frames that Game.Wait
            // runs.
            game.StartCoroutine((IEnumerator)typeof(RenroviaGame).GetMethod("LoadCustomSong", Private).Invoke(game, new object[] { path }));
        }

        [Fact]
        public void ClickTrackWav_GivenAsTheCustomSong_IsAnalysedBuiltAndFlownByTheGame()
        {
            // 36 s at 128 BPM, the first downbeat 0.5 s in (a bar is 1.875 s).
            string path = WriteWav("my click track.wav", Drums(128, 36, 0.5, bar => 1), 2);
            Game.Boot();
            StartCustomSong(path);
            // The analysis runs on a worker while the title goes on; its end reloads the scene into
            // the song and starts the run.
            var real = Stopwatch.StartNew();
            while (!CustomSong.Active && real.Elapsed.TotalSeconds < 120) Game.Wait(0.1f);

            RenroviaGame game = Game.Current;
            SongMap m = game.Map;
            Assert.Equal("Playing", Game.State);
            Assert.Same(CustomSong.Map, m);
            Assert.Same(CustomSong.Level, game.Level);
            Assert.Equal("MY CLICK TRACK", CustomSong.Title);
            Assert.InRange(m.bpm, 127.9, 128.1);
            Assert.Equal("auto", m.plan.source);
            Assert.True(LevelGen.Verify(game.Level));
            // The clip is padded with the lead-in, so the first click lands on a downbeat of the map.
            AudioClip clip = CustomSong.Clip;
            Assert.True(SongAnalyzer.LeadInSamples(m) > 0);
            Assert.Equal(m.duration, clip.length, 4);
            var padded = new float[clip.samples * clip.channels];
            clip.GetData(padded, 0);
            // The interleaved index is divided by the two channels and the rate; for example,
            // index 88200 is 1.0 s into the padded clip.
            double firstClick = Array.FindIndex(padded, v => v != 0) / 2.0 / Rate;
            // IEEERemainder gives the signed distance to the nearest bar line, so a click 5 ms
            // before or after a downbeat both pass.
            Assert.InRange(Math.IEEERemainder(firstClick - m.offset, m.Bar), -0.01, 0.01);
            // The time 10 ms past the click falls inside the sixteenth that holds it, and that
            // first beat carries the loud kick.
            Assert.True(m.Kick16(m.SixteenthAt(firstClick + 0.01)) > 0.45f);

            game.Sim.AutoUntil = int.MaxValue;
            // Up to 120 waits of 0.5 s gives 60 s of game time, past the 36 s song and its
            // lead-in.
            for (int i = 0; i < 120 && Game.State != "Complete"; i++) Game.Wait(0.5f);
            Assert.Equal("Complete", Game.State);
            Assert.Equal(1, Progress.Peek(CustomSong.SaveId).clears);
        }

        [Theory]
        [InlineData("short", "SONG TOO SHORT (30 S MINIMUM)")]
        [InlineData("text", "COULDN'T DECODE THAT FILE")]
        [InlineData("missing", "COULDN'T READ THAT FILE")]
        public void FilesTheGameCantUse_FailOnTheCustomSongScreenWithItsMessage(string file, string message)
        {
            // "text" and "missing" share the notes.wav path, and only "text" writes it, so
            // "missing" names a file that doesn't exist; "short" is 20 s, under the 30 s minimum.
            string path = file == "short" ? WriteWav("short.wav", Drums(120, 20, 0, bar => 1), 1) : Path.Combine(dir, "notes.wav");
            if (file == "text") File.WriteAllText(path, "these are not the samples you are looking for");
            Game.Boot();
            StartCustomSong(path);
            Game.Wait(0.1f);

            // The exact list shows the error screen holds nothing beyond its heading, message and
            // BACK.
            Assert.Equal(new[] { "CUSTOM SONG", message, "BACK" }, Game.Texts());
            Assert.False(CustomSong.Active);
            // A press goes back to the title menu.
            Game.Tap("space");
            Assert.Contains("PLAY", Game.Texts());
            Assert.False(Game.Shows(message));
        }

        [Fact]
        public void Bands_MarkTheDrumHitsOnTheSixteenthGrid()
        {
            // Kick on beats 1 and 3, snare on 2 and 4, hats on every eighth, from 0 s.
            SongMap m = SongAnalyzer.Analyze(Drums(120, 32, 0, bar => 1), Rate, "GRID", null);

            Assert.InRange(m.offset, 0, 0.01);
            // One bar is skipped at each end. In Drums, eighth k is sixteenth 2k and a kick falls
            // on every fourth eighth, so kicks land where i % 8 == 0, snares (k % 4 == 2) where i
            // % 8 == 4, and hats on every even sixteenth.
            for (int i = 16; i < m.kick.Length - 16; i++)
            {
                Assert.Equal(i % 8 == 0, m.Kick16(i) > 0.45f);
                Assert.Equal(i % 8 == 4, m.Snare16(i) > 0.45f);
                Assert.Equal(i % 2 == 0, m.Hat16(i) > 0.45f);
            }
        }

        [Fact]
        public void Sections_FollowTheEnergy_AndTheLoudPartIsADrop()
        {
            // Quiet for 12 bars, then three times as loud.
            SongMap m = SongAnalyzer.Analyze(Drums(120, 64, 0, bar => bar < 12 ? 0.3 : 1), Rate, "DROP", null);

            Assert.Equal(0, m.sections[0].startBar);
            for (int i = 1; i < m.sections.Length; i++) Assert.Equal(m.sections[i - 1].endBar, m.sections[i].startBar);
            Assert.Equal("intro", m.sections[0].style);
            SectionData drop = m.SectionAtBar(12);
            Assert.Equal(12, drop.startBar);
            Assert.Equal("drop", drop.style);
            Assert.True(m.SectionAtBar(11).energy < drop.energy);
            Assert.Equal(new[] { 12 }, m.plan.dropBars);
            // The analysis gives no tiers, so every section keeps -1 and its style's own speed.
            Assert.All(m.sections, s => Assert.Equal(-1, s.tier));
        }

        [Fact]
        public void Bands_HoldTheToneNotTheDrumHits_AndItsPitchRises()
        {
            // At 120 BPM a bar is 16 sixteenths of 0.125 s, so the 8 s tone covers sixteenths 0 to
            // 63.
            SongMap m = SongAnalyzer.Analyze(ToneThenDrums(), Rate, "TONE", null);

            // The tone fills bars 0-3, the drums the rest.
            for (int i = 16; i < m.sustain.Length - 16; i++)
            {
                Assert.Equal(i < 64, m.sustain[i] > 0.6f);
                Assert.Equal(i < 64, m.pitch[i] > 0.01f);
            }
            // Sixteenths 16, 32 and 48 are at 2, 4 and 6 s into the rising sweep.
            Assert.True(m.pitch[16] < m.pitch[32] && m.pitch[32] < m.pitch[48]);
        }

        [Fact]
        public void AHeldToneInTheIntro_BuildsGlideZones_AndDrumsAloneNone()
        {
            LevelGen.Tier = 1; LevelGen.Featherweight = false; LevelGen.Mirror = false;
            Level level = LevelGen.Build(SongAnalyzer.Analyze(ToneThenDrums(), Rate, "TONE", null), 20261113);
            Level drums = LevelGen.Build(SongAnalyzer.Analyze(Drums(120, 40, 0, bar => 1), Rate, "DRUMS", null), 20261113);

            var glide = new List<double>();
            for (int s = 0; s < level.Zone.Length; s++)
                if ((level.Zone[s] & Flight.ZoneGlide) != 0) glide.Add(Flight.ToTime(s));
            // Glide zones in the tone, from bar 1 (LevelGen glides from there) to 8 s.
            Assert.NotEmpty(glide);
            // At 120 BPM, bar 1 starts at 2 s and the tone ends at 8 s.
            Assert.All(glide, t => Assert.InRange(t, 2, 8));
            Assert.DoesNotContain(drums.Zone, z => (z & Flight.ZoneGlide) != 0);
        }

        /// <summary>The small-form card turns the dove small from bar 1 to the end, also on a song
        /// whose build into the drop is a thermal.</summary>
        [Fact]
        public void SmallForm_TurnsTheDoveSmall_ThroughTheThermal()
        {
            // Featherweight is static, so the finally block puts it back for the other tests that
            // build levels.
            LevelGen.Tier = 1; LevelGen.Featherweight = true; LevelGen.Mirror = false;
            try
            {
                SongMap m = SongAnalyzer.Analyze(Drums(120, 64, 0, bar => bar < 12 ? 0.3 : 1), Rate, "DROP", null);
                Level level = LevelGen.Build(m, 20261113);

                Assert.Contains(level.Zone, z => (z & Flight.ZoneThermal) != 0);
                Assert.Contains(level.Ents, e => e.Kind == EntKind.SizePortal && e.A > 0.5f);
                // One step is sampled after bar 1 and the last step before the finish, so the
                // small form must last the whole run.
                Assert.True(level.PlannedState(level.StepAtBar(2)).Mini);
                Assert.True(level.PlannedState(level.FinishStep - 1).Mini);
            }
            finally { LevelGen.Featherweight = false; }
        }

        [Theory]
        [InlineData("silence", "song too quiet")]
        [InlineData("noise", "no beat found")]
        [InlineData("short", "song too short")]
        public void SongsThatCantBeCharted_FailWithTheMessageThePlayerSees(string song, string message)
        {
            var rng = new System.Random(1);
            // Silence and noise both run 40 s, long enough that only the quiet or the missing beat
            // can fail them; "short" runs just 6 s.
            float[] mono = song == "short" ? Drums(120, 6, 0, bar => 1) : new float[Rate * 40];
            if (song == "noise") for (int i = 0; i < mono.Length; i++) mono[i] = (float)(rng.NextDouble() - 0.5);

            var e = Assert.Throws<InvalidOperationException>(() => SongAnalyzer.Analyze(mono, Rate, "BAD", null));
            Assert.Equal(message, e.Message);
        }

        /// <summary>A drum loop: a 60 Hz kick on beats 1 (louder) and 3, a noise snare on 2 and 4
        /// and a short hat on every eighth, each bar at gain(bar).</summary>
        static float[] Drums(double bpm, double seconds, double start, Func<int, double> gain)
        {
            // A fixed seed makes every loop's snare and hat noise the same on each call.
            var rng = new System.Random(7);
            var x = new float[(int)(seconds * Rate)];
            // An eighth is half a beat, 30 / bpm seconds: 0.25 s at 120 BPM.
            double eighth = 30 / bpm;
            for (int k = 0; start + k * eighth < seconds; k++)
            {
                int at = (int)((start + k * eighth) * Rate);
                double g = gain(k / 8);
                double prev = 0;
                // Each hit writes up to Rate / 5 samples (0.2 s), cut off at the buffer's end, and
                // adds to what is there, so overlapping tails sum.
                for (int i = 0; i < Rate / 5 && at + i < x.Length; i++)
                {
                    double t = (double)i / Rate, noise = rng.NextDouble() * 2 - 1, v = 0;
                    // Every fourth eighth is a kick, and every eighth eighth (beat 1 of the bar)
                    // gets the louder 0.8.
                    if (k % 4 == 0) v += (k % 8 == 0 ? 0.8 : 0.5) * Math.Exp(-t / 0.08) * Math.Sin(2 * Math.PI * 60 * t);
                    if (k % 4 == 2) v += 0.4 * Math.Exp(-t / 0.05) * noise;
                    // Subtracting the previous noise sample brightens the 10 ms hat that sounds on
                    // every eighth.
                    v += 0.2 * Math.Exp(-t / 0.01) * (noise - prev);
                    prev = noise;
                    x[at + i] += (float)(g * v);
                }
            }
            return x;
        }

        /// <summary>A tone held for 8 s (4 bars at 120 BPM), rising an octave from 220 Hz; then the drum loop.</summary>
        static float[] ToneThenDrums()
        {
            // The drums begin at 8 s, where the tone stops.
            float[] x = Drums(120, 40, 8, bar => 1);
            double phase = 0;
            for (int i = 0; i < 8 * Rate; i++)
            {
                // The frequency is 220 · 2^(t/8) Hz, reaching 440 Hz at 8 s; adding it to the
                // phase each sample keeps the sweep continuous.
                phase += 2 * Math.PI * 220 * Math.Pow(2, i / (8.0 * Rate)) / Rate;
                x[i] += (float)(0.3 * Math.Sin(phase));
            }
            return x;
        }

        /// <summary>Writes 16-bit PCM, the mono samples on every channel.</summary>
        string WriteWav(string name, float[] mono, int channels)
        {
            string path = Path.Combine(dir, name);
            using var w = new BinaryWriter(File.Create(path));
            // Each sample takes two bytes on every channel.
            int bytes = mono.Length * channels * 2;
            // The RIFF size counts everything after its own 8-byte header: 36 bytes of header and
            // format chunk plus the data.
            w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVE".ToCharArray());
            // A 16-byte format chunk with format 1, plain PCM.
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)channels);
            // Byte rate, then block align (bytes per frame), then bits per sample.
            w.Write(Rate); w.Write(Rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(bytes);
            foreach (float v in mono)
                for (int c = 0; c < channels; c++) w.Write((short)Math.Round(Math.Max(-1, Math.Min(1, v)) * 32767));
            return path;
        }
    }
}

using System;
using System.IO;
using Renrovia;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Renrovia.Tests
{
    public class SongAnalyzerTests : IDisposable
    {
        const int Rate = 44100;
        readonly string dir = Path.Combine(Path.GetTempPath(), "renrovia-songs-" + Guid.NewGuid().ToString("N"));

        public SongAnalyzerTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ClickTrackWav_IsLoadedAnalysedAndBuilt_AsTheCustomSongFlowJoinsThem()
        {
            // 36 s at 128 BPM, the first downbeat 0.5 s in (a bar is 1.875 s).
            string path = WriteWav("my click track.wav", Drums(128, 36, 0.5, bar => 1), 2);

            // RenroviaGame.LoadCustomSong: request, decode, down-mix.
            using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, CustomSong.TypeFor(path));
            var dl = (DownloadHandlerAudioClip)req.downloadHandler;
            dl.streamAudio = false;
            dl.compressed = false;
            Assert.True(req.SendWebRequest().isDone);
            Assert.Equal(UnityWebRequest.Result.Success, req.result);
            AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
            Assert.Equal(AudioDataLoadState.Loaded, clip.loadState);
            Assert.Equal(36f, clip.length, 3);
            var samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            var mono = new float[clip.samples];
            for (int i = 0; i < mono.Length; i++) mono[i] = (samples[2 * i] + samples[2 * i + 1]) / 2;

            // The worker task: analyse, rate seeds, build.
            float progress = 0;
            SongMap m = SongAnalyzer.Analyze(mono, clip.frequency, "MY CLICK TRACK", p => progress = Math.Max(progress, p));
            int best = LevelRater.BestSeed(m, 20, null);
            Assert.NotEqual(0, best);
            m.plan.seed = best;
            Level level = LevelGen.Build(m, best, true);

            Assert.Equal(1f, progress);
            Assert.InRange(m.bpm, 127.9, 128.1);
            Assert.Equal(1, m.plan.version);
            Assert.Equal("auto", m.plan.source);
            Assert.True(LevelGen.Verify(level));
            Assert.InRange(LevelGen.FinishBar, 8, (int)m.ToBar(m.duration));
            // The clip is padded with the lead-in, so the first click lands on a downbeat of the map.
            int lead = SongAnalyzer.LeadInSamples(m);
            Assert.True(lead > 0);
            float[] padded = SongAnalyzer.PrependSilence(samples, 2, lead);
            Assert.Equal(samples.Length + 2 * lead, padded.Length);
            Assert.Equal(m.duration, padded.Length / 2.0 / Rate, 6);
            double firstClick = Array.FindIndex(padded, v => v != 0) / 2.0 / Rate;
            Assert.InRange(Math.IEEERemainder(firstClick - m.offset, m.Bar), -0.01, 0.01);
            Assert.True(m.Kick16(m.SixteenthAt(firstClick + 0.01)) > 0.45f);
        }

        [Fact]
        public void Bands_MarkTheDrumHitsOnTheSixteenthGrid()
        {
            // Kick on beats 1 and 3, snare on 2 and 4, hats on every eighth, from 0 s.
            SongMap m = SongAnalyzer.Analyze(Drums(120, 32, 0, bar => 1), Rate, "GRID", null);

            Assert.InRange(m.offset, 0, 0.01);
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
            Assert.All(m.sections, s => Assert.Equal(-1, s.tier));
        }

        [Theory]
        [InlineData("silence", "song too quiet")]
        [InlineData("noise", "no beat found")]
        [InlineData("short", "song too short")]
        public void SongsThatCantBeCharted_FailWithTheMessageThePlayerSees(string song, string message)
        {
            var rng = new System.Random(1);
            float[] mono = song == "short" ? Drums(120, 6, 0, bar => 1) : new float[Rate * 40];
            if (song == "noise") for (int i = 0; i < mono.Length; i++) mono[i] = (float)(rng.NextDouble() - 0.5);

            var e = Assert.Throws<InvalidOperationException>(() => SongAnalyzer.Analyze(mono, Rate, "BAD", null));
            Assert.Equal(message, e.Message);
        }

        [Fact]
        public void FilesThatAreMissingOrNotAudio_EndInTheResultsTheGameChecks()
        {
            string text = Path.Combine(dir, "notes.wav");
            File.WriteAllText(text, "these are not the samples you are looking for");

            using (var missing = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.Combine(dir, "gone.mp3")).AbsoluteUri, AudioType.MPEG))
            {
                missing.SendWebRequest();
                Assert.Equal(UnityWebRequest.Result.ConnectionError, missing.result);
            }
            using (var notAudio = UnityWebRequestMultimedia.GetAudioClip(new Uri(text).AbsoluteUri, AudioType.WAV))
            {
                notAudio.SendWebRequest();
                Assert.Equal(UnityWebRequest.Result.Success, notAudio.result);
                Assert.Null(DownloadHandlerAudioClip.GetContent(notAudio));
            }
        }

        /// <summary>A drum loop: a 60 Hz kick on beats 1 (louder) and 3, a noise snare on 2 and 4
        /// and a short hat on every eighth, each bar at gain(bar).</summary>
        static float[] Drums(double bpm, double seconds, double start, Func<int, double> gain)
        {
            var rng = new System.Random(7);
            var x = new float[(int)(seconds * Rate)];
            double eighth = 30 / bpm;
            for (int k = 0; start + k * eighth < seconds; k++)
            {
                int at = (int)((start + k * eighth) * Rate);
                double g = gain(k / 8);
                double prev = 0;
                for (int i = 0; i < Rate / 5 && at + i < x.Length; i++)
                {
                    double t = (double)i / Rate, noise = rng.NextDouble() * 2 - 1, v = 0;
                    if (k % 4 == 0) v += (k % 8 == 0 ? 0.8 : 0.5) * Math.Exp(-t / 0.08) * Math.Sin(2 * Math.PI * 60 * t);
                    if (k % 4 == 2) v += 0.4 * Math.Exp(-t / 0.05) * noise;
                    v += 0.2 * Math.Exp(-t / 0.01) * (noise - prev);
                    prev = noise;
                    x[at + i] += (float)(g * v);
                }
            }
            return x;
        }

        /// <summary>Writes 16-bit PCM, the mono samples on every channel.</summary>
        string WriteWav(string name, float[] mono, int channels)
        {
            string path = Path.Combine(dir, name);
            using var w = new BinaryWriter(File.Create(path));
            int bytes = mono.Length * channels * 2;
            w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)channels);
            w.Write(Rate); w.Write(Rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(bytes);
            foreach (float v in mono)
                for (int c = 0; c < channels; c++) w.Write((short)Math.Round(Math.Max(-1, Math.Min(1, v)) * 32767));
            return path;
        }
    }
}

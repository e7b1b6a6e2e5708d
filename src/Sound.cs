/*
 * Plays a level's music and sound effects and keeps a song clock derived from the audio DSP clock.
 * PlayFrom schedules the music a short lead-in ahead and sets the anchors that the clock is
 * computed from. Tick, when called each frame, eases the low-pass cutoff, smooths the clock
 * against real time, corrects it from the music source's playhead, and stops the clock once the
 * music has ended. SetRate, Pause, Resume, TapeStop and FadeOut change pitch, volume or the clock;
 * the tape-stop and fade coroutines share the tape field, and while it is set they own the music's
 * pitch and volume. Build, run by either Create, makes every source, so a Sound must come from
 * Create.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    public sealed class Sound : MonoBehaviour
    {
        private AudioSource music;
        /// <summary>
        /// Play cycles through these twelve sources, so the thirteenth call reuses the first source
        /// and cuts it off if it is still sounding.
        /// </summary>
        private readonly AudioSource[] pool = new AudioSource[12];
        /// <summary>
        /// PlayAtSongTime cycles through these six sources and calls Stop on each before reuse, so
        /// a seventh pending sound cancels the oldest one.
        /// </summary>
        private readonly AudioSource[] scheduled = new AudioSource[6];
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private int poolNext, schedNext;

        private AudioLowPassFilter lowPass;
        /// <summary>
        /// Tick eases the cutoff toward this value; 22000 Hz is the fully open setting Build starts
        /// with.
        /// </summary>
        private float lowPassTarget = 22000f;

        public float MusicVolume = 0.9f, SongGain = 1f, SfxVolume = 0.8f;
        public double Rate = 1.0;
        public bool TonalOn = true;
        /// <summary>
        /// dspStart is the DSP time at which playback was scheduled or re-anchored, and startTime
        /// is the song position at that moment; RawTime and DspFor convert between the two.
        /// </summary>
        private double dspStart, startTime;
        /// <summary>
        /// Value exposed as SongTime; it is written only in Tick, PlayFrom and SetRate, so it stays
        /// frozen while the clock is stopped.
        /// </summary>
        private double smooth;
        private bool running;
        private Coroutine tape;

        public double UserOffset;
        public double Latency { get; private set; }

        /// <summary>
        /// Linear anchor: song time aSong at real time aReal, which SongTimeAt extrapolates at
        /// Rate.
        /// </summary>
        private double aReal, aSong;
        private const double HalfBlock = 0.0053;

        public bool Running { get { return running; } }
        public AudioClip Clip { get { return music.clip; } }

        public void Spectrum(float[] buf)
        {
            // When nothing is playing, the buffer is zeroed so callers read silence instead of
            // stale data.
            if (music != null && music.isPlaying)
                music.GetSpectrumData(buf, 0, FFTWindow.BlackmanHarris);
            else
                System.Array.Clear(buf, 0, buf.Length);
        }

        // Uses a clip supplied at runtime instead of a resource.
        public static Sound Create(Transform parent, AudioClip clip)
        {
            var go = new GameObject("Sound");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<Sound>();
            s.Build(null, clip);
            return s;
        }

        public static Sound Create(Transform parent, string musicResource = "music/BitRush")
        {
            var go = new GameObject("Sound");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<Sound>();
            s.Build(musicResource);
            return s;
        }

        // If runtimeClip is non-null it is used and musicResource ignored (preview path).
        private void Build(string musicResource, AudioClip runtimeClip = null)
        {
            var mgo = new GameObject("Music");
            mgo.transform.SetParent(transform, false);
            music = mgo.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.loop = false;
            // If the resource fails to load, clip stays null; PlayFrom then returns before
            // scheduling and the clock never starts.
            music.clip = runtimeClip != null ? runtimeClip : Resources.Load<AudioClip>(musicResource);
            if (music.clip != null) music.clip.LoadAudioData();
            music.volume = MusicVolume * SongGain;

            lowPass = mgo.AddComponent<AudioLowPassFilter>();
            lowPass.cutoffFrequency = 22000f;
            lowPass.lowpassResonanceQ = 1.2f;

            for (int i = 0; i < pool.Length; i++)
            {
                // The effect sources sit on this object and the music on its child, so the
                // low-pass filter only affects the music.
                pool[i] = gameObject.AddComponent<AudioSource>();
                pool[i].playOnAwake = false;
            }
            for (int i = 0; i < scheduled.Length; i++)
            {
                scheduled[i] = gameObject.AddComponent<AudioSource>();
                scheduled[i].playOnAwake = false;
            }
            string[] names = { "orb", "ring", "portal_gravity", "portal_speed", "portal_mini",
                "coin", "checkpoint", "death", "complete", "newbest",
                "ui_move", "ui_select", "ui_back",
                "combo", "drop", "countdown" };
            foreach (var name in names)
            {
                var c = Resources.Load<AudioClip>("sfx/renrovia/" + name);
                // Missing effect files are skipped, and Play and PlayAtSongTime ignore names
                // absent from the dictionary.
                if (c != null) { c.LoadAudioData(); clips[name] = c; }
            }

            int bufSamples, numBuffers;
            AudioSettings.GetDSPBufferSize(out bufSamples, out numBuffers);
            int sr = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
            // Estimated as two DSP buffers: 1024 samples at 48000 Hz gives 2 × 1024 / 48000 ≈
            // 0.043 s.
            Latency = bufSamples * 2.0 / sr;
        }

        public double SongTime { get { return smooth; } }
        /// <summary>
        /// While running, this extrapolates from the anchor: aSong 10, aReal 100, real 100.5 and
        /// Rate 1.5 give 10.75.
        /// </summary>
        public double SongTimeAt(double real) { return running ? aSong + (real - aReal) * Rate : smooth; }

        public void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            // Frame-rate independent easing: at 60 fps, 1 − e^(−0.1) ≈ 0.095 of the remaining gap
            // is closed each frame.
            lowPass.cutoffFrequency = Mathf.Lerp(lowPass.cutoffFrequency, lowPassTarget,
                                              1f - Mathf.Exp(-dt * 6f));
            if (!running) return;
            WatchPlayhead(dt);
            double real = Time.realtimeSinceStartupAsDouble;
            double raw = RawTime + HalfBlock;
            double err = raw - SongTimeAt(real);
            // An error above 80 ms snaps the anchor to the DSP-derived time; a smaller one moves
            // it by 2% per frame, so the clock drifts toward the DSP without visible jitter.
            if (System.Math.Abs(err) > 0.08)
            {
                aSong = raw;
                aReal = real;
            }
            else
            {
                aSong += err * 0.02;
            }
            smooth = SongTimeAt(real);
            // Waits until 0.2 s after the scheduled start before treating a silent source as the
            // end of the song.
            if (music.clip != null && !music.isPlaying && AudioSettings.dspTime > dspStart + 0.2)
                running = false;
        }

        private double RawTime
        {
            // Elapsed DSP time scaled by Rate and added to startTime, then moved back by latency
            // plus UserOffset, also scaled by Rate.
            get { return startTime + (AudioSettings.dspTime - dspStart) * Rate - (Latency + UserOffset) * Rate; }
        }

        public int Resyncs { get; private set; }
        public double LastResyncMs { get; private set; }

        // Correct the clock against the audio source's own playhead so the game
        // cannot stay where a stall left it. The correction is applied only after
        // the difference has persisted for a while.
        private void WatchPlayhead(float dt)
        {
            // Tape stops and fades change pitch or end playback on purpose, so the playhead is not
            // compared while either runs.
            if (tape != null || music.clip == null || !music.isPlaying)
            {
                playheadBad = 0f;
                return;
            }
            double dsp = AudioSettings.dspTime;
            // The first 0.25 s after the scheduled start is ignored.
            if (dsp < dspStart + 0.25)
            {
                playheadDiff = 0.0; playheadBad = 0f;
                return;
            }
            double src = music.timeSamples / (double)music.clip.frequency;
            double expect = startTime + (dsp - dspStart) * Rate;
            double diff = src - expect;
            // Not an offset: the source stopped or moved (a loop point, or the end).
            if (System.Math.Abs(diff) > 5.0) { playheadBad = 0f; return; }
            // Smooths the difference: at 60 fps, each new frame contributes about 0.067 of its
            // value.
            playheadDiff += (diff - playheadDiff) * System.Math.Min(1.0, dt * 4.0);
            // The threshold is at least 35 ms; with Latency 0.043 it becomes 0.074 s.
            double step = System.Math.Max(0.035, Latency * 1.5 + 0.01);
            // Counts seconds spent over the threshold; any frame under it resets the count, so a
            // resync needs 0.4 s of continuous offset.
            playheadBad = System.Math.Abs(playheadDiff) > step ? playheadBad + dt : 0f;
            if (playheadBad < 0.4f) return;
            startTime += playheadDiff;     // jump, don't wind it in: it was jammed
            LastResyncMs = playheadDiff * 1000.0;
            Resyncs++;
            UnityEngine.Debug.Log(string.Format(
                "RENROVIA clock resync {0:+0;-0} ms at song {1:F1}s (the music stalled or started late)",
                LastResyncMs, src));
            playheadDiff = 0.0;
            playheadBad = 0f;
        }

        private double playheadDiff;
        private float playheadBad;

        public double DspFor(double songTime)
        {
            // Inverse of RawTime without the latency term: dspStart 50, startTime 10, Rate 2 and
            // songTime 14 give 52.
            return dspStart + (songTime - startTime) / Rate;
        }

        public void SetRate(double r)
        {
            if (System.Math.Abs(r - Rate) < 1e-5) return;
            // Re-anchor first, otherwise the clock leaps when the rate changes mid-song. A fade
            // leaves the clock running and the pitch alone, so it re-anchors too; a tape stop has
            // stopped the clock.
            if (running && music.clip != null)
            {
                // Pending scheduled sounds were timed with the old rate, so they are cancelled.
                StopScheduled();
                double songTime = music.timeSamples / (double)music.clip.frequency;
                double r0 = Time.realtimeSinceStartupAsDouble;
                // Read before the anchors change; keeping this value for smooth lets SongTime
                // continue without a jump while the DSP mapping restarts from the source playhead.
                double cur = SongTimeAt(r0);
                startTime = songTime;
                dspStart = AudioSettings.dspTime;   // approximate "now"; error ≪ sync window
                Rate = r;
                music.pitch = (float)r;
                aSong = cur; aReal = r0; smooth = cur;
                return;
            }
            Rate = r;
            // While a tape stop owns the pitch, only Rate is stored. StopTape and the coroutine
            // end put it back onto the source.
            if (tape == null) music.pitch = (float)r;
        }

        public void PlayFrom(double songTime, double leadIn = 0.12)
        {
            StopTape();
            StopScheduled();
            music.Stop();               // kill any stale playback path BEFORE resetting pitch
            music.pitch = (float)Rate;
            music.volume = MusicVolume * SongGain;
            if (music.clip == null) return;
            // Keeps the start at least 50 ms before the clip's end.
            songTime = Mathf.Clamp((float)songTime, 0f, music.clip.length - 0.05f);
            music.timeSamples = Mathf.Clamp((int)(songTime * music.clip.frequency),
                                            0, music.clip.samples - 1);
            // Starts leadIn seconds in the future so playback begins on an exact DSP time.
            dspStart = AudioSettings.dspTime + leadIn;
            startTime = songTime;
            music.PlayScheduled(dspStart);
            // Because dspTime − dspStart is −leadIn here, the clock starts at songTime − (leadIn +
            // Latency + UserOffset) × Rate and reaches songTime once that time has passed.
            smooth = RawTime;
            aSong = smooth; aReal = Time.realtimeSinceStartupAsDouble;
            running = true;
            playheadDiff = 0.0; playheadBad = 0f;
        }

        public void ApplyVolume()
        {
            // While a tape stop or fade runs, the coroutine owns the volume and restores it when
            // it ends.
            if (tape == null) music.volume = MusicVolume * SongGain;
        }

        // Pauses the music source and stops the clock; Resume() restarts playback
        // from the held song position.
        public void Pause()
        {
            music.Pause();
            StopScheduled();
            running = false;
        }

        public void Resume()
        {
            // PlayFrom subtracts (0.05 + Latency + UserOffset) × Rate, so adding the same amount
            // makes the clock restart at exactly the held smooth value.
            PlayFrom(smooth + ((Latency + UserOffset) + 0.05) * Rate, 0.05);
        }

        // Machine stop: pitch and gain both collapse together, the ear reads it as
        // a physical spool-down. songTime is held at the last real position.
        public void TapeStop(float duration = 0.5f)
        {
            StopScheduled();
            running = false;
            StopTape();
            tape = StartCoroutine(TapeRoutine(duration));
        }

        private IEnumerator TapeRoutine(float duration)
        {
            float t = 0f;
            float v0 = music.volume;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / duration);
                // smoothstep from the current rate down to a crawl
                float e = k * k * (3f - 2f * k);
                // Smoothstep from Rate down to 0.08: at k = 0.5 pitch is halfway down and volume
                // is 0.75 of where it started.
                music.pitch = Mathf.Lerp((float)Rate, 0.08f, e);
                music.volume = v0 * (1f - k * k);   // mostly gone before it comes to rest
                yield return null;
            }
            // The clock already stopped in TapeStop, so after the spool-down only the source state
            // is reset.
            music.Stop();
            music.pitch = (float)Rate;
            music.volume = MusicVolume * SongGain;
            tape = null;
        }

        // restore pitch/gain if a tape stop is cut short (restart, title, exit)
        private void StopTape()
        {
            if (tape != null) { StopCoroutine(tape); tape = null; }
            music.pitch = (float)Rate;
        }

        private static bool IsTonal(string name)
        {
            // Every name without the ui_ prefix counts as tonal, so TonalOn can mute it and
            // TonalShift transposes it.
            return !name.StartsWith("ui_");
        }

        // The in-song cues: beat-graded feedback and the mode sounds.
        // ui_move/ui_select/ui_back stay audible — they are the menu itself.
        private static bool IsSongCue(string name)
        {
            switch (name)
            {
                case "portal_gravity": case "portal_speed": case "portal_mini":
                case "orb": case "ring": case "coin":
                case "checkpoint": case "combo":
                case "drop": case "complete":
                    return true;
            }
            return false;
        }

        public float TonalPitch
        {
            // Converts semitones to a pitch ratio: 12 gives 2, −12 gives 0.5, and 7 gives about
            // 1.498.
            get { return Mathf.Pow(2f, TonalShift / 12f); }
        }

        public int TonalShift = 0;

        public void Play(string name, float volume = 1f, float pitch = 1f)
        {
            AudioClip c;
            if (!clips.TryGetValue(name, out c)) return;
            if (IsSongCue(name) && !GameSettings.GameSounds) return;
            if (IsTonal(name))
            {
                if (!TonalOn) return;
                pitch *= TonalPitch;           // hits ride the level's key
            }
            var s = pool[poolNext];
            // Round-robin choice; sounds already playing are not checked.
            poolNext = (poolNext + 1) % pool.Length;
            s.pitch = pitch;
            s.volume = volume * SfxVolume;
            s.clip = c;
            s.Play();
        }

        // scheduled to the song clock — fire at the beat, not at dispatch
        public void PlayAtSongTime(string name, double songTime, float volume = 1f)
        {
            AudioClip c;
            if (!clips.TryGetValue(name, out c) || !running) return;
            if (IsSongCue(name) && !GameSettings.GameSounds) return;
            if (IsTonal(name) && !TonalOn) return;
            double dsp = DspFor(songTime);
            // A target less than 20 ms ahead is dropped rather than played late.
            if (dsp < AudioSettings.dspTime + 0.02) return;
            var s = scheduled[schedNext];
            schedNext = (schedNext + 1) % scheduled.Length;
            s.Stop();
            s.clip = c;
            s.volume = volume * SfxVolume;
            // Scheduled effects follow only the key shift, not Rate.
            s.pitch = IsTonal(name) ? TonalPitch : 1f;
            s.PlayScheduled(dsp);
        }

        public void StopScheduled()
        {
            foreach (var s in scheduled) if (s != null) s.Stop();
        }

        public void SetLowPass(float cutoff, bool instant = false)
        {
            lowPassTarget = cutoff;
            // Otherwise Tick eases toward the new cutoff.
            if (instant) lowPass.cutoffFrequency = cutoff;
        }

        public void FadeOut(float duration)
        {
            StopTape();
            // The fade uses the tape field, so the playhead check and ApplyVolume stand aside as
            // they do for a tape stop, while the clock keeps running.
            tape = StartCoroutine(Fade(duration));
        }

        private IEnumerator Fade(float duration)
        {
            float t = 0f;
            float v0 = music.volume;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                music.volume = Mathf.Lerp(v0, 0f, t / duration);
                yield return null;
            }
            music.Stop();
            music.volume = MusicVolume * SongGain;
            // Only when the fade finishes does the clock stop.
            running = false;
            tape = null;
        }
    }
}

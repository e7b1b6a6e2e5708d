// Stand-in for the Unity engine: audio clips, sources and settings (playback on the clock, no sound output).
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Loading = 1,
        Loaded = 2
    }

    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }

    public enum FFTWindow
    {
        BlackmanHarris = 5
    }

    /// <summary>Decoded audio: interleaved float samples in memory, always loaded.</summary>
    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip() { }

        /// <summary>Sample frames (one sample per channel each).</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>A silent clip of lengthSamples frames.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool LoadAudioData() => true;

        /// <summary>Copies interleaved samples in from frame offsetSamples on, wrapping past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }

        /// <summary>Copies interleaved samples out from frame offsetSamples on, wrapping past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock: the one clock EngineLoop advances.</summary>
        public static double dspTime => Time.clock;
        public static int outputSampleRate => 48000;

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = 1024;
            numBuffers = 4;
        }
    }

    /// <summary>
    /// Plays its clip silently on the audio clock. The play head moves at frequency × pitch from
    /// the (scheduled) start; without loop the source stops at the clip's end and rewinds to 0.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        AudioClip clipValue;
        float pitchValue = 1f;
        bool playing, paused;
        /// <summary>Playback begins at startDsp; the play head was at anchorPos (frames) at anchorDsp.</summary>
        double startDsp, anchorDsp, anchorPos;

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>Setting the clip stops the source and rewinds it.</summary>
        public AudioClip clip
        {
            get => clipValue;
            set
            {
                clipValue = value;
                Stop();
            }
        }

        public float pitch
        {
            get => pitchValue;
            set
            {
                // Re-anchor at the current play head so the new rate applies from now on.
                double now = AudioSettings.dspTime;
                if (playing && !paused && now > anchorDsp)
                {
                    anchorPos = Head(now);
                    anchorDsp = now;
                }
                pitchValue = value;
            }
        }

        /// <summary>True from the scheduled start until the end of the clip (never, with loop), unless stopped or paused.</summary>
        public bool isPlaying
        {
            get
            {
                Settle();
                return playing && !paused && AudioSettings.dspTime >= startDsp;
            }
        }

        public int timeSamples
        {
            get
            {
                Settle();
                return (int)(playing && !paused ? Head(AudioSettings.dspTime) : anchorPos);
            }
            set
            {
                anchorPos = value;
                if (playing && !paused) anchorDsp = Math.Max(AudioSettings.dspTime, startDsp);
            }
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        /// <summary>Starts at dspTime time, from the current play head (from 0 if it was already playing).</summary>
        public void PlayScheduled(double time)
        {
            if (clipValue == null) return;
            if (playing) anchorPos = 0;
            playing = true;
            paused = false;
            startDsp = anchorDsp = time;
        }

        public void Pause()
        {
            if (!playing || paused) return;
            anchorPos = timeSamples;
            paused = true;
        }

        /// <summary>Stops playback, cancels a scheduled start and rewinds.</summary>
        public void Stop()
        {
            playing = paused = false;
            anchorPos = 0;
        }

        /// <summary>Nothing is heard here: the spectrum is all zeros.</summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);

        double Head(double now) => now <= anchorDsp ? anchorPos : anchorPos + (now - anchorDsp) * clipValue.frequency * pitchValue;

        /// <summary>Applies the end of the clip: wrap around with loop, else stop and rewind.</summary>
        void Settle()
        {
            if (!playing || paused) return;
            double now = AudioSettings.dspTime, head = Head(now);
            if (head < clipValue.samples) return;
            if (loop)
            {
                anchorPos = head % clipValue.samples;
                anchorDsp = now;
            }
            else Stop();
        }
    }

    /// <summary>Where the sound would be heard; nothing to do here.</summary>
    public sealed class AudioListener : Behaviour { }

    /// <summary>Keeps its settings; no sound passes through it.</summary>
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}

// Stand-in for the Unity engine: download handlers, decoding audio clips from WAV, MP3 and Ogg Vorbis data.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>Holds the downloaded bytes.</summary>
    public class DownloadHandler
    {
        internal byte[] data;
    }

    /// <summary>
    /// Decodes the downloaded bytes as the requested audio type: WAV by the stand-in's own
    /// reader, MP3 with NLayer, Ogg Vorbis with NVorbis. Always decompressed in memory.
    /// </summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string name;
        readonly AudioType type;
        AudioClip clip;

        internal DownloadHandlerAudioClip(string name, AudioType type)
        {
            this.name = name;
            this.type = type;
        }

        public bool streamAudio { get; set; }
        public bool compressed { get; set; }

        /// <summary>The decoded clip (the same one on every call), or null when the data isn't audio of that type.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerAudioClip)www.downloadHandler;
            return handler.clip ??= handler.Decode();
        }

        AudioClip Decode()
        {
            if (data == null) return null;
            try
            {
                switch (type)
                {
                    case AudioType.WAV:
                        return WavReader.Load(name, data);
                    case AudioType.MPEG:
                        using (var mp3 = new NLayer.MpegFile(new MemoryStream(data)))
                            return Clip(ReadAll(mp3.ReadSamples), mp3.Channels, mp3.SampleRate);
                    case AudioType.OGGVORBIS:
                        using (var ogg = new NVorbis.VorbisReader(new MemoryStream(data), true))
                            return Clip(ReadAll(ogg.ReadSamples), ogg.Channels, ogg.SampleRate);
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        AudioClip Clip(float[] samples, int channels, int rate)
        {
            if (channels <= 0 || rate <= 0 || samples.Length < channels) return null;
            var c = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
            c.SetData(samples, 0);
            return c;
        }

        /// <summary>Every interleaved sample a decoder gives.</summary>
        static float[] ReadAll(Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buffer = new float[65536];
            int got;
            while ((got = read(buffer, 0, buffer.Length)) > 0) all.AddRange(new ArraySegment<float>(buffer, 0, got));
            return all.ToArray();
        }
    }
}

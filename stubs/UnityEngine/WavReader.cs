// Stand-in for the Unity engine: a WAV file decoder for AudioClips (no other audio formats).
using System;
using System.Text;

namespace UnityEngine
{
    /// <summary>Decodes RIFF/WAVE files holding 8-, 16- or 24-bit PCM or 32-bit float samples.</summary>
    internal static class WavReader
    {
        const int Pcm = 1, Float = 3, Extensible = 0xFFFE;

        /// <summary>A clip with the file's samples, or null when the data is not such a WAV.</summary>
        internal static AudioClip Load(string name, byte[] data)
        {
            if (data == null || data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0, dataStart = -1, dataLength = 0;
            int pos = 12;
            while (pos + 8 <= data.Length)
            {
                string id = Tag(data, pos);
                long size = BitConverter.ToUInt32(data, pos + 4);
                int body = pos + 8;
                if (id == "fmt " && size >= 16 && body + 16 <= data.Length)
                {
                    format = BitConverter.ToUInt16(data, body);
                    channels = BitConverter.ToUInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format code at the start of its sub-format GUID.
                    if (format == Extensible && size >= 26 && body + 26 <= data.Length) format = BitConverter.ToUInt16(data, body + 24);
                }
                else if (id == "data")
                {
                    dataStart = body;
                    dataLength = (int)Math.Min(size, data.Length - body);
                }
                // Chunks are padded to an even length.
                pos = (int)Math.Min(int.MaxValue, body + size + (size & 1));
            }
            bool pcm = format == Pcm && (bits == 8 || bits == 16 || bits == 24);
            bool ieee = format == Float && bits == 32;
            if (!pcm && !ieee || channels <= 0 || rate <= 0 || dataStart < 0) return null;
            int bytes = bits / 8;
            int frames = dataLength / (bytes * channels);
            if (frames <= 0) return null;
            var samples = new float[frames * channels];
            for (int i = 0, p = dataStart; i < samples.Length; i++, p += bytes)
            {
                switch (bits)
                {
                    case 8: samples[i] = (data[p] - 128) / 128f; break;
                    case 16: samples[i] = BitConverter.ToInt16(data, p) / 32768f; break;
                    case 24: samples[i] = (data[p] | data[p + 1] << 8 | (sbyte)data[p + 2] << 16) / 8388608f; break;
                    default: samples[i] = BitConverter.ToSingle(data, p); break;
                }
            }
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static string Tag(byte[] data, int at) => Encoding.ASCII.GetString(data, at, 4);
    }
}

/*
 * Reads a RIFF/WAVE file into a mono AudioClip. Load checks the header, walks the chunk list for
 * the fmt and data chunks, and rejects anything other than integer PCM or float samples. It then
 * averages each frame's channels through ReadSample and passes the result to AudioClip.Create.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace CreepyHallways
{
    // Minimal WAV reader: loads uncompressed PCM or float WAV files into a mono AudioClip.
    internal static class WavLoader
    {
        internal static AudioClip Load(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
                throw new InvalidDataException("not a WAV file");

            int format = 0, channels = 0, sampleRate = 0, bits = 0;
            int dataOffset = -1, dataSize = 0;
            int offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                string id = Tag(bytes, offset);
                int size = BitConverter.ToInt32(bytes, offset + 4);
                int body = offset + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    sampleRate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    // For the extensible format tag, the real sample format is the first two bytes
                    // of the subformat at body offset 24, so extensible PCM and float files are
                    // accepted.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(bytes, body + 24);
                }
                else if (id == "data")
                {
                    dataOffset = body;
                    // The declared data size is capped at the bytes actually present in the file.
                    dataSize = Math.Min(size, bytes.Length - body);
                    break;
                }
                // A chunk body with an odd size carries one pad byte, so a 13-byte chunk advances
                // offset by 22.
                offset = body + size + (size & 1);
            }
            if (dataOffset < 0 || channels < 1 || sampleRate < 1) throw new InvalidDataException("missing fmt or data chunk");
            if (format != 1 && format != 3) throw new InvalidDataException("compressed WAV (format " + format + "); save it as PCM");

            int bytesPerSample = bits / 8;
            // For 16-bit stereo a frame is 4 bytes, so 1000 data bytes give 250 mono frames.
            int frames = dataSize / (bytesPerSample * channels);
            var samples = new float[frames];
            for (int frame = 0; frame < frames; frame++)
            {
                float sum = 0f;
                for (int ch = 0; ch < channels; ch++)
                    sum += ReadSample(bytes, dataOffset + (frame * channels + ch) * bytesPerSample, bits, format == 3);
                samples[frame] = sum / channels;
            }

            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static float ReadSample(byte[] b, int i, int bits, bool isFloat)
        {
            if (isFloat) return bits == 64 ? (float)BitConverter.ToDouble(b, i) : BitConverter.ToSingle(b, i);
            switch (bits)
            {
                // 8-bit WAV samples are unsigned and centred on 128.
                case 8: return (b[i] - 128) / 128f;
                case 16: return BitConverter.ToInt16(b, i) / 32768f;
                // Placing the three little-endian bytes in the top of an int and shifting right
                // arithmetically sign-extends the 24-bit value.
                case 24: return ((b[i] << 8 | b[i + 1] << 16 | b[i + 2] << 24) >> 8) / 8388608f;
                case 32: return BitConverter.ToInt32(b, i) / 2147483648f;
            }
            throw new InvalidDataException(bits + "-bit audio isn't supported");
        }

        private static string Tag(byte[] b, int i) => Encoding.ASCII.GetString(b, i, 4);
    }
}

/*
 * Decodes a RIFF WAVE byte array into a Unity AudioClip, accepting only 16-bit PCM with one or two
 * channels; any other format, and truncated or malformed input, returns null.
 */
using System;
using System.Text;
using UnityEngine;

namespace DinoValheim
{
    public static class WavDecoder
    {
        public static AudioClip Decode(byte[] data, string name)
        {
            if (data == null || data.Length < 44) return null;
            // Chunks start after the 12-byte RIFF header; each one has a 4-byte ASCII id and a
            // 32-bit size.
            int p = 12;
            int channels = 0, rate = 0, bits = 0;
            byte[] pcm = null;
            while (p + 8 <= data.Length)
            {
                var id = Encoding.ASCII.GetString(data, p, 4);
                int size = BitConverter.ToInt32(data, p + 4);
                p += 8;
                // A negative or overlong size ends the scan rather than reading past the array.
                if (size < 0 || p + size > data.Length) break;
                if (id == "fmt ")
                {
                    if (size < 16) return null;
                    // Inside fmt, the channel count sits at offset 2, the sample rate at 4 and
                    // bits per sample at 14.
                    channels = BitConverter.ToUInt16(data, p + 2);
                    rate = BitConverter.ToInt32(data, p + 4);
                    bits = BitConverter.ToUInt16(data, p + 14);
                }
                else if (id == "data")
                {
                    pcm = new byte[size];
                    Buffer.BlockCopy(data, p, pcm, 0, size);
                }
                // Odd-sized chunks are followed by one pad byte, e.g. a size of 7 advances 8
                // bytes.
                p += size + (size % 2);
            }
            if (pcm == null || channels <= 0 || channels > 2 || rate <= 0 || bits != 16) return null;
            // E.g. 400 PCM bytes in stereo give 100 frames; a trailing odd byte is ignored.
            int frames = (pcm.Length / 2) / channels;
            if (frames <= 0) return null;
            var samples = new float[frames * channels];
            int o = 0;
            for (int f = 0; f < frames; f++)
            {
                for (int c = 0; c < channels; c++)
                {
                    short s = BitConverter.ToInt16(pcm, o);
                    samples[f * channels + c] = s / 32768f;
                    o += 2;
                }
            }
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}

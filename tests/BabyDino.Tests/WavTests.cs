/*
 * Builds small WAV files in memory and checks that WavDecoder.Decode returns a clip carrying the
 * given name for a valid file, and null whenever one builder parameter is changed to break it.
 */
using System;
using System.IO;
using System.Linq;
using DinoValheim;
using Xunit;

namespace BabyDino.Tests
{
    /// <summary>WavDecoder takes 16-bit mono or stereo PCM and rejects everything else.</summary>
    public class WavTests
    {
        /// <summary>
        /// With the defaults the file is 60 bytes: a 12-byte RIFF header, an 8+16 byte fmt chunk,
        /// an 8-byte empty chunk and an 8+8 byte data chunk.
        /// </summary>
        private static byte[] Wav(int fmtSize = 16, int channels = 1, int bits = 16, string dataId = "data", int overrun = 0)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // The RIFF size is written as 0, so the passing case shows the decoder accepts it.
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(fmtSize);
            var fmt = new byte[fmtSize];
            BitConverter.GetBytes((short)channels).CopyTo(fmt, 2);
            BitConverter.GetBytes(22050).CopyTo(fmt, 4);
            if (fmtSize >= 16) BitConverter.GetBytes((short)bits).CopyTo(fmt, 14);
            w.Write(fmt);
            // An unknown empty chunk, skipped; its id starts with 16, 0, what a short fmt would read as its bits.
            w.Write(new byte[] { 16, 0, (byte)'x', (byte)'x' }); w.Write(0);
            w.Write(dataId.ToCharArray()); w.Write(8 + overrun); w.Write(new byte[8]);
            return stream.ToArray();
        }

        [Fact]
        public void Decodes_16_bit_pcm_and_rejects_the_rest()
        {
            Assert.Equal("mrauw1", WavDecoder.Decode(Wav(), "mrauw1").name);
            // Keeping 43 of the 60 bytes cuts the file inside the empty chunk's size field.
            Assert.Null(WavDecoder.Decode(Wav().Take(43).ToArray(), "short"));
            Assert.Null(WavDecoder.Decode(Wav(fmtSize: 14), "small fmt"));
            Assert.Null(WavDecoder.Decode(Wav(bits: 8), "8 bit"));
            Assert.Null(WavDecoder.Decode(Wav(channels: 3), "3 channels"));
            Assert.Null(WavDecoder.Decode(Wav(dataId: "junk"), "no data"));
            // Overrun 1 declares 9 data bytes, but only 8 follow.
            Assert.Null(WavDecoder.Decode(Wav(overrun: 1), "data past the end"));
        }
    }
}

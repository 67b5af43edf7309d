using System;
using System.IO;
using System.Linq;
using ControllerTools.DataLogging;
using Xunit;

namespace ControllerTools.Tests
{
    public class CompressionTests
    {
        [Fact]
        public void EncodesADataLogSmallerAndDecodesItBack()
        {
            var log = DataLogTests.LogFile(50);
            var packed = Path.GetTempFileName();
            var unpacked = Path.GetTempFileName();

            Assert.Equal(0, Compression.heatshrink(CompressionConstants.Encode, log, packed));
            Assert.True(new FileInfo(packed).Length < new FileInfo(log).Length);
            Assert.Equal(0, Compression.heatshrink(CompressionConstants.Decode, packed, unpacked));
            Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(unpacked));
        }

        [Fact]
        public void ReferencesReachBackAcrossTheWholeWindowAndOverlapThemselves()
        {
            var random = new Random(5);
            var block = Enumerable.Range(0, 256).Select(i => (byte)random.Next(256)).ToArray();
            var input = Path.GetTempFileName();
            File.WriteAllBytes(input, block.Concat(block).Concat(Enumerable.Repeat((byte)7, 40)).ToArray());
            var packed = Path.GetTempFileName();
            var unpacked = Path.GetTempFileName();

            Assert.Equal(0, Compression.heatshrink(CompressionConstants.Encode, input, packed));
            Assert.True(new FileInfo(packed).Length < 256 * 9 / 8 + 60);
            Assert.Equal(0, Compression.heatshrink(CompressionConstants.Decode, packed, unpacked));
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(unpacked));
        }

        [Fact]
        public void FailsOnAMissingInputOrAnUnknownMode()
        {
            var output = Path.GetTempFileName();
            Assert.NotEqual(0, Compression.heatshrink(CompressionConstants.Encode, output + ".missing", output));
            Assert.NotEqual(0, Compression.heatshrink(3, output, output + ".out"));
        }
    }
}

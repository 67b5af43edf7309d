using System.IO;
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
        public void FailsOnAMissingInputOrAnUnknownMode()
        {
            var output = Path.GetTempFileName();
            Assert.NotEqual(0, Compression.heatshrink(CompressionConstants.Encode, output + ".missing", output));
            Assert.NotEqual(0, Compression.heatshrink(3, output, output + ".out"));
        }
    }
}

/*
 * Checks that NumericStringParser trims spaces, reads 0x and 0h hex, 0b binary and underscore
 * digit separators, and returns a value of the requested width and signedness.
 */
using System;
using ControllerTools.Common;
using Xunit;

namespace ControllerTools.Tests
{
    public class NumericStringParserTests
    {
        [Fact]
        public void ParsesDecimalHexAndBinaryIntoTheRequestedWidth()
        {
            Assert.Equal((byte)255, NumericStringParser.Parse(" 0xFF ", 8, false));
            Assert.Equal((short)-2, NumericStringParser.Parse("-2", 16, true));
            Assert.Equal(0x1234u, NumericStringParser.Parse("0h12_34", 32, false));
            Assert.Equal(5L, NumericStringParser.Parse("0b1_01", 64, true));
        }

        [Fact]
        public void RejectsOverflowBadDigitsAndUnknownWidths()
        {
            // 256 overflows 8 unsigned bits, Z is not a hex digit, and 12 is not a supported
            // width; each throws ArgumentException.
            Assert.Throws<ArgumentException>(() => NumericStringParser.Parse("256", 8, false));
            Assert.Throws<ArgumentException>(() => NumericStringParser.Parse("0xZZ", 16, false));
            Assert.Throws<ArgumentException>(() => NumericStringParser.Parse("1", 12, true));
        }
    }
}

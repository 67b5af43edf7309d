/*
 * Turns a text number into a boxed integer of a chosen width and signedness. GetNumericParseInfo
 * trims the input and reads a 0x, 0h or 0b prefix to pick base 16 or 2, stripping underscores from
 * those digits; anything else is kept whole as base 10. Parse then hands the digits and base to
 * the Convert method that matches the bit width and sign. It rewraps format, range and overflow
 * failures as an ArgumentException that quotes the original text.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ControllerTools.Common
{
    public class NumericStringParser
    {
        /// <summary>
        /// Result of prefix detection: the base to parse in, and the digits left once the prefix
        /// and underscores are removed.
        /// </summary>
        public class ParseMetadata
        {
            public int Radix;
            public string DigitsToParse;
        }

        /// <summary>
        /// Figures out what number radix should be used to interpret the string.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "reviewed.")]
        [SuppressMessage("Acceptable Warnings", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Re-thrown as custom exception")]
        public static ParseMetadata GetNumericParseInfo(string toParse)
        {
            ParseMetadata parseInfo = new ParseMetadata() ;

            try
            {
                string prefix;

                var trimmed = toParse.Trim();
                // Inputs shorter than two characters cannot carry a prefix, and a null prefix
                // falls through the switch to the decimal case.
                if (trimmed.Length < 2)
                {
                    prefix = null;
                }
                else
                {
                    prefix = trimmed.Substring(0, 2);
                }

                switch (prefix)
                {
                    case "0h":
                    case "0H":
                    case "0x":
                    case "0X":
                        parseInfo.Radix = 16;
                        parseInfo.DigitsToParse = trimmed.Substring(2);
                        // Underscores act as digit separators only after a hex or binary prefix,
                        // so "0x_FF_00" becomes radix 16 with digits "FF00".
                        parseInfo.DigitsToParse = parseInfo.DigitsToParse.Replace("_", "");
                        break;
                    case "0b":
                    case "0B":
                        parseInfo.Radix = 2;
                        parseInfo.DigitsToParse = trimmed.Substring(2);
                        parseInfo.DigitsToParse = parseInfo.DigitsToParse.Replace("_", "");
                        break;

                    // By default assume it's a normal decimal number. This also allows us to capture the "-" as digits
                    default:
                        parseInfo.Radix = 10;
                        // Decimal text keeps its underscores, so "1_000" later fails in Convert
                        // and reaches the caller as the wrapped ArgumentException.
                        parseInfo.DigitsToParse = trimmed;
                        break;
                }
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                throw new ArgumentException("Failed parsing input: '" + toParse + "'", ex);
            }
            
            return parseInfo;
        }

        /// <summary>
        /// Tries to parse the value of a string by looking for common C# radix prefixes.
        /// </summary>
        /// <param name="toParse">Value to parse</param>
        /// <param name="bitWidth">How big the bitfield representing this object is</param>
        /// <param name="signed">If we should return a signed value</param>
        /// <returns>A boxed object representing the number from the string</returns>
        [SuppressMessage("Acceptable Warnings", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Re-thrown as custom exception")]
        public static object Parse(string toParse, int bitWidth, bool signed)
        {
            object retVal;

            ParseMetadata parseInfo = GetNumericParseInfo(toParse);

            try
            {
                // If signed, always use the signed version of the parse operation
                if (signed)
                {
                    switch (bitWidth)
                    {
                        case 8:
                            // In base 16 or 2, Convert reads the digits as a two's complement bit
                            // pattern, so "0xFF" at width 8 gives sbyte -1 rather than
                            // overflowing; a leading minus sign is accepted only in base 10.
                            retVal = Convert.ToSByte(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        case 16:
                            retVal = Convert.ToInt16(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        case 32:
                            retVal = Convert.ToInt32(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        case 64:
                            retVal = Convert.ToInt64(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        default:
                            // This error is thrown inside the try, so the filter below catches it
                            // and the caller gets it as the inner exception of "Failed parsing
                            // input".
                            throw new ArgumentException("Unknown bit width '" + bitWidth + "'");
                    }
                }
                else
                {
                    switch (bitWidth)
                    {
                        case 8:
                            // Unsigned widths box a byte, ushort, uint or ulong, so callers must
                            // unbox to the exact type that matches bitWidth and signed.
                            retVal = Convert.ToByte(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        case 16:
                            retVal = Convert.ToUInt16(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        case 32:
                            retVal = Convert.ToUInt32(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        case 64:
                            retVal = Convert.ToUInt64(parseInfo.DigitsToParse, parseInfo.Radix);
                            break;
                        default:
                            throw new ArgumentException("Unknown bit width '" + bitWidth + "'");
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                // Same filter as in GetNumericParseInfo; the caught exception is kept as the inner
                // exception so the specific cause is not lost.
                throw new ArgumentException("Failed parsing input: '" + toParse + "'", ex);
            }
            
            return retVal;
        }
    }
}

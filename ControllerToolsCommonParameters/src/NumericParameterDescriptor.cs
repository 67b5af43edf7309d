using System;

namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// This class is descriptor for numeric configuration parameter for the
    /// controller, allowing for the specification of parameters such as
    /// name, id, domain of values (maximums, minimums, size, settable)
    /// and scaling (bit offset for float settings)
    /// </summary>
    public class NumericParameterDescriptor : ControllerParameterDescriptor {

        /// <summary>
        /// Range error, where the maximum value was less than the minimum value
        /// </summary>
        public const string ReverseRangeMessage = "MinValue greater than MaxValue";

        /// <summary>
        /// Range error occurs when the range exceeds the size boundaries of the type.
        /// </summary>
        public const string RangeExceedsBoundsMessage = "Range set outside limits (determined by size)";

        /// <summary>
        /// Message text declared for scale errors.
        /// </summary>
        public const string ScaleOutOfRange = "Scale out of range";
        public const string InvalidSize = "Invalid Size value";

        /// <summary>
        /// Maximum values for unsigned integer sizes
        /// </summary>
        private static readonly UInt64[] UnsignedMaximums = new UInt64[] {0,
                                                                  255,
                                                                  65535,
                                                                  0,
                                                                  4294967295,
                                                                  0,0,0,
                                                                  18446744073709551615};

        /// <summary>
        /// List of signed minimum values for different byte maximum sizes
        /// </summary>
        private static readonly Int64[] SignedMinimums = new Int64[] {0,
                                                                      -128,
                                                                      -32768,
                                                                      0,
                                                                      -2147483648,
                                                                      0,0,0,
                                                                      -9223372036854775808};

        private static readonly Int64[] SignedMaximums = new Int64[] {0,
                                                                      127,
                                                                      32767,
                                                                      0,
                                                                      2147483647,
                                                                      0,0,0,
                                                                      9223372036854775807};
        /// <summary>
        /// Size and sign must be set before AssignRange, which indexes its tables by Size.
        /// </summary>
        public NumericParameterDescriptor(NumericParameterType numericType, uint id, string name)
            : base(ParameterType.Numeric, id, name) {
            NumericType = numericType;
            // The Fixed and plain types set the same size and sign pairs.
            BuildSizeAndSign();

            UseUpDownControl = false;

            AssignRange();
        }

        private void BuildSizeAndSign() {
            switch (NumericType) {
                case NumericParameterType.SignedFixed8Bit:
                    Size = 1;
                    Signed = true;
                    break;
                case NumericParameterType.SignedFixed16Bit:
                    Size = 2;
                    Signed = true;
                    break;
                case NumericParameterType.SignedFixed32Bit:
                    Size = 4;
                    Signed = true;
                    break;
                case NumericParameterType.SignedFixed64Bit:
                    Size = 8;
                    Signed = true;
                    break;
                case NumericParameterType.UnsignedFixed8Bit:
                    Size = 1;
                    Signed = false;
                    break;
                case NumericParameterType.UnsignedFixed16Bit:
                    Size = 2;
                    Signed = false;
                    break;
                case NumericParameterType.UnsignedFixed32Bit:
                    Size = 4;
                    Signed = false;
                    break;
                case NumericParameterType.UnsignedFixed64Bit:
                    Size = 8;
                    Signed = false;
                    break;
                case NumericParameterType.Signed8Bit:
                    Size = 1;
                    Signed = true;
                    break;
                case NumericParameterType.Signed16Bit:
                    Size = 2;
                    Signed = true;
                    break;
                case NumericParameterType.Signed32Bit:
                    Size = 4;
                    Signed = true;
                    break;
                case NumericParameterType.Signed64Bit:
                    Size = 8;
                    Signed = true;
                    break;
                case NumericParameterType.Unsigned8Bit:
                    Size = 1;
                    Signed = false;
                    break;
                case NumericParameterType.Unsigned16Bit:
                    Size = 2;
                    Signed = false;
                    break;
                case NumericParameterType.Unsigned32Bit:
                    Size = 4;
                    Signed = false;
                    break;
                case NumericParameterType.Unsigned64Bit:
                    Size = 8;
                    Signed = false;
                    break;
                default:
                    throw new Exception("Unknown numeric parameter type.");
            }
        }

        /// <summary>
        /// Type of the numeric parameter (i.e. 8 bit signed/unsigned)
        /// </summary>
        public NumericParameterType NumericType { get; private set;}
        
        /// <summary>
        /// Maximum value of this parameter descriptor
        /// </summary>
        public UInt64 MaxValue { get; set; }

        /// <summary>
        /// Minimum value of this parameter descriptor
        /// </summary>
        public UInt64 MinValue { get; set; }

        /// <summary>
        /// When signed, gets the minimum signed value.
        /// </summary>
        public Int64 MinSignedValue { get; set; }

        /// <summary>
        /// When signed, gets the maximum signed value.
        /// </summary>
        public Int64 MaxSignedValue { get; set; }
        
        public bool Signed { get; protected set; }

        public virtual Int32 Scale { get; set; }

        public Decimal ScaleFactor {
            get {
                // 10 raised to Scale; Scale 3 gives 1000, and a negative Scale floors to 0.
                return Convert.ToDecimal(Math.Floor(Math.Pow(10.0d, Scale)));
            }
        } 

        /// <summary>
        /// Minimum range value
        /// </summary>
        public decimal GetMinValue() {
            decimal result;
            result = default(decimal);
            try {
                // Only the field matching Signed is used, so values set through the other pair are
                // ignored.
                result = Signed ? Convert.ToDecimal(MinSignedValue) : Convert.ToDecimal(MinValue);
            } catch (InvalidCastException) {
                if (Signed) {
                    result = Decimal.MinValue;
                }
            }

            // A zero scale factor makes this division throw.
            return result / ScaleFactor;
        }

        /// <summary>
        /// Maximum range value
        /// </summary>
        public decimal GetMaxValue() {
            decimal result;
            result = default(decimal);
            try {
                result = Signed ? Convert.ToDecimal(MaxSignedValue) : Convert.ToDecimal(MaxValue);
            } catch(InvalidCastException) {
                if (Signed) {
                    result = Decimal.MinValue;
                }
            }

            return result/ScaleFactor;
        }

        /// <summary>
        /// Assigns the minimum value for a signed number.
        /// </summary>
        public void SetMinValue(Int64 value) {
            // Calls that do not match the sign are ignored without an error.
            if (Signed) {
                MinSignedValue = value;
            }
        }

        /// <summary>
        /// Assigns the minimum value for an unsigned number. This does nothing if
        /// the number is signed
        /// </summary>
        public void SetMinValue(UInt64 value) {
            if (!Signed) {
                MinValue = value;
            }
        }

        /// <summary>
        /// Assigns the maximum value for a signed number.
        /// </summary>
        public void SetMaxValue(Int64 value) {
            if (Signed) {
                MaxSignedValue = value;
            }
        }

        /// <summary>
        /// Assigns the maximum value for an unsigned number. This does nothing if
        /// the number is signed.
        /// </summary>
        public void SetMaxValue(UInt64 value) {
            if (!Signed) {
                MaxValue = value;
            }
        }

        /// <summary>
        /// The size of the number in bytes (i.e. '4' is an integer)
        /// </summary>
        public int Size { get; protected set; }
        
        /// <summary>
        /// When true, used the up/down text box, when false, use trackbar.
        /// Defaults to trackbar selection.
        /// </summary>
        public bool UseUpDownControl { get; set; }

        /// <summary>
        /// Create a run-time instance of the descriptor, for storage of the current
        /// value
        /// </summary>
        public override ControllerParameter CreateStoreInstance() {
            return new NumericParameter(this);
        }

        /// <summary>
        /// Checks to see if the current descriptor is valid
        /// </summary>
        /// <returns>Error message if validation fails, null otherwise</returns>
        public override string Validate() {
            string result = null;

            // Only the range pair matching Signed is checked.
            if (Signed) {
                if (MinSignedValue > MaxSignedValue) {
                    result = "Invalid range (min greater than max)";
                }
            } else {
                if (MinValue > MaxValue) {
                    result = "Invalid range (min greater than max)";
                }
            }

            // The size is checked only when the range has passed, so at most one message is
            // returned.
            if (result == null && !ValidateSize()) {
                result = InvalidSize;
            }

            return result;
        }

        protected string Validate(NumericParameter parameter) {
            if (parameter.ValueError) {
                return "Unable to retrieve/set value";
            }

            // The range is checked against raw stored bytes, so the limits are raw unscaled
            // integers.
            return !CheckRange(parameter) ? "Out of range" : null;
        }

        public override string Validate(ControllerParameter parameter) {
            var numericParameter = parameter as NumericParameter;
            if (numericParameter != null) {
                return Validate(numericParameter);
            }
            throw new ArgumentException("Can only process NumericParameter types","parameter");
        }

        protected bool CheckRange(NumericParameter parameter) {
            if (Signed) {
                return CheckRangeSigned(parameter);
            } 
                // Bytes are zero-extended to eight before reading, so a 2-byte 0xFFFF becomes
                // 65535.
                var asBytes = new byte[8];
                Array.Clear(asBytes, 0, asBytes.Length);
                var suppliedArray = parameter.GetBytes();
                Array.Copy(suppliedArray, asBytes, Math.Min(suppliedArray.Length, asBytes.Length));
                var result = BitConverter.ToUInt64(asBytes, 0);

                return result >= MinValue && result <= MaxValue;
        }

        protected bool CheckRangeSigned(NumericParameter parameter) {
            var asBytes = parameter.GetBytes();
            // The top bit of the last, most significant little-endian byte gives the sign.
            int highOrderBit = (asBytes[asBytes.Length - 1] & 0x80) >> 7;
            var asLargeArray = new Byte[8];
            Array.Clear(asLargeArray, 0, asLargeArray.Length);
            Array.Copy(asBytes, asLargeArray, Math.Min(asLargeArray.Length, asBytes.Length));
            Int64 result;

            // Negative values are sign-extended with 0xFF bytes; a 1-byte 0x80 becomes -128.
            if (asLargeArray.Length > asBytes.Length && highOrderBit == 1) {
                var initialSize = asBytes.Length;
                for (var x = initialSize; x < asLargeArray.Length; x++) {
                    asLargeArray.SetValue((byte)0xff,x);
                }
            }

            result = BitConverter.ToInt64(asLargeArray, 0);

            return result >= MinSignedValue && result <= MaxSignedValue;
        }

        /// <summary>
        /// Common size validation
        /// </summary>
        protected bool ValidateSize() {
            return Size == 1 || Size == 2 || Size == 4 || Size == 8;
        }

        /// <summary>
        /// Assign the ranges based on the current values set in size.
        /// </summary>
        private void AssignRange() {
            // Sizes outside the table keep the default ranges of zero.
            if (Size >= 0 && Size < SignedMinimums.Length) {
                if (Signed) {
                    MinSignedValue = SignedMinimums[Size];
                    MaxSignedValue = SignedMaximums[Size];
                } else {
                    MaxValue = UnsignedMaximums[Size];
                    MinValue = 0;
                }
            }
        }
    }
}

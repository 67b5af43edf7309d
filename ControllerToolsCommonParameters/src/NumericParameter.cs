/*
 * Stores a fixed-size integer parameter that is shown as a decimal scaled by the descriptor's
 * power of ten. The raw number lives in _value or _valueSigned, chosen by the descriptor's Signed
 * flag, and _bytes holds the same number in Size bytes for the controller. Update reads bytes into
 * both; SetValue(decimal) scales a number, then GetSizedValue checks that it fits Size and
 * rebuilds _bytes. The Value setter sends integers through Update as raw bytes and other numbers
 * through SetValue, and the constructor sets a default so _bytes is filled for the supported
 * sizes.
 */
using System;
using System.Globalization;

namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// Class that encapsulates a run-time instance of a numeric parameter
    /// </summary>
    public class NumericParameter : ControllerParameter {
        #region Members
        /// <summary>
        /// Kept typed so Size, Signed and ScaleFactor are read without casting DescriptorInstance.
        /// </summary>
        private readonly NumericParameterDescriptor _descriptor;

        /// <summary>
        /// Sized array representation of a number, as guide for interpretations for update
        /// and set of parameter data
        /// </summary>
        private readonly byte[] _sized;

        /// <summary>
        /// Only one of _value and _valueSigned is written, according to Signed.
        /// </summary>
        protected ulong _value;
        protected long _valueSigned;
        /// <summary>
        /// The raw value in Size bytes, in BitConverter byte order; GetBytes hands out this array
        /// itself rather than a copy.
        /// </summary>
        protected byte[] _bytes;
        /// <summary>
        /// C# locks are re-entrant for the thread holding them, so the Value setter and SetValue
        /// can call Update while already holding this lock.
        /// </summary>
        protected object _lock = new object();
        #endregion

        #region Constructor
        public NumericParameter(ControllerParameterDescriptor descriptor)
            : base(descriptor) {
            if (!(descriptor is NumericParameterDescriptor)) {
                throw new Exception(
                    "Invalid type of descriptor - requires NumericParameterDescriptor instance");
            }
            _descriptor = (NumericParameterDescriptor)descriptor;
            // Eight bytes, the widest size, so Update can decode any size from a zero-padded
            // buffer.
            _sized = new byte[sizeof(UInt64)];

            // Runs after _descriptor is assigned, because SetDefault reads the range and scale
            // from it.
            SetDefault();
        }
        #endregion

        #region Properties
        public NumericParameterDescriptor Descriptor {
            get { return _descriptor; }
        }
        #endregion

        #region Methods
        public override byte[] GetBytes() {
            lock (_lock) {
                return _bytes;
            }
        }

        /// <summary>
        /// Copies at most Size bytes from offset into the cleared scratch array, so shorter input
        /// is padded with zeros: for Size 4 with three bytes left, three are copied and the top
        /// byte is zero. The bytes are decoded as the signed or unsigned type of that size, kept as
        /// the new _bytes and widened into _value or _valueSigned. The result is the number of
        /// bytes consumed, which can be less than Size. A Size other than 1, 2, 4 or 8 throws.
        /// </summary>
        public override int Update(byte[] bytes, int offset = 0) {
            if (bytes == null) {
                throw new ArgumentNullException("bytes");
            }
            
            lock (_lock) {
                Array.Clear(_sized, 0, _sized.Length);
                var expected = Math.Min(Descriptor.Size, bytes.Length - offset);
            
                Array.Copy(bytes, offset, _sized, 0, expected);
                object val = null;
                switch (_descriptor.Size) {
                    case 1:
                        if (_descriptor.Signed) {
                            val = (sbyte)_sized[0];
                        } else {
                            val = _sized[0];
                        }
                        break;
                    case 2:
                        if (_descriptor.Signed) {
                            val = BitConverter.ToInt16(_sized, 0);
                        } else {
                            val = BitConverter.ToUInt16(_sized, 0);
                        }
                        break;
                    case 4:
                        if (_descriptor.Signed) {
                            val = BitConverter.ToInt32(_sized, 0);
                        } else {
                            val = BitConverter.ToUInt32(_sized, 0);
                        }
                        break;
                    case 8:
                        if (_descriptor.Signed) {
                            val = BitConverter.ToInt64(_sized, 0);
                        } else {
                            val = BitConverter.ToUInt64(_sized, 0);
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Unknown integer size");
                }

                // A fresh array is stored rather than the scratch buffer, so an array handed out
                // earlier by GetBytes keeps its contents.
                var sizedBytes = new byte[_descriptor.Size];
                Array.Copy(_sized, sizedBytes, sizedBytes.Length);
                _bytes = sizedBytes;
                if (_descriptor.Signed) {
                    _valueSigned = Convert.ToInt64(val);
                } else {
                    _value = Convert.ToUInt64(val);
                }

                return expected;
            }
        }

        /// <summary>
        /// Converts the raw number to the type of the parameter's size with checked Convert calls
        /// and rebuilds _bytes from it. Example: unsigned Size 1 with _value 300 makes
        /// Convert.ToByte throw, so _bytes keeps its old contents. Sizes outside the switch leave
        /// _bytes as it was and return null; SetValue(decimal) ignores the returned value.
        /// </summary>
        private object GetSizedValue() {
            object value = null;
            try {
                switch (_descriptor.Size) {
                    case 1:
                        if (_descriptor.Signed) {
                            // Convert.ToSByte throws on overflow, before _bytes is replaced.
                            value = Convert.ToSByte(_valueSigned);
                            _bytes = new[] {unchecked((byte)(sbyte) value)};
                        }
                        else {
                            value = Convert.ToByte(_value);
                            _bytes = new[] {(byte) value};
                        }
                        break;
                    case 2:
                        if (_descriptor.Signed) {
                            value = Convert.ToInt16(_valueSigned);
                            _bytes = BitConverter.GetBytes((short) value);
                        } else {
                            value = Convert.ToUInt16(_value);
                            _bytes = BitConverter.GetBytes((UInt16) value);
                        }
                        break;
                    case 4:
                        if (_descriptor.Signed) {
                            value = Convert.ToInt32(_valueSigned);
                            _bytes = BitConverter.GetBytes((int) value);
                        } else {
                            value = Convert.ToUInt32(_value);
                            _bytes = BitConverter.GetBytes((UInt32) value);
                        }
                        break;
                    // For Size 8 the stored type already matches, so nothing can overflow here.
                    case 8:
                        if (_descriptor.Signed) {
                            value = Convert.ToInt64(_valueSigned);
                            _bytes = BitConverter.GetBytes((long) value);
                        } else {
                            value = _value;
                            _bytes = BitConverter.GetBytes((UInt64) value);
                        }
                        break;
                    case 3:
                        break;
                }
            } catch (OverflowException) {
                // The value does not fit the parameter's size: the value of the unchanged _bytes
                // is restored and the caller is told through the exception.
                Update(_bytes);
                throw;
            }
            return value;
        }
        #endregion

        #region Value Accessor

        /// <summary>
        /// The current value, scaled by the descriptor's scale factor
        /// </summary>
        public override object Value {
            // Divides the raw number by ScaleFactor: with Scale 2 the factor is 100, so a raw 1234
            // reads as 12.34. A zero ScaleFactor would make this division throw, which
            // GetValueString and ExportValue check before reading Value.
            get {
                lock (_lock) {
                    var descriptorInstance = Descriptor;
                    IConvertible rawValue;
                    if (_descriptor.Signed) {
                        rawValue = _valueSigned;
                    } else {
                        rawValue = _value;
                    }
                    return rawValue.ToDecimal(CultureInfo.InvariantCulture) / descriptorInstance.ScaleFactor;
                }
            }
            // A null or non-IConvertible value is ignored, as are the type codes listed first such
            // as Boolean and String: nothing changes and nothing is thrown. Because the getter
            // returns a decimal, reading Value and writing it back goes through the scaling path
            // and keeps the number.
            set {
                lock (_lock) {
                    var convertible = value as IConvertible;
                    if (convertible != null) {
                        byte[] newBytes = null;
                        // Integer numbers are written as their raw bytes, not scaled; decimal and
                        // floating point input goes through the scaling SetValue.
                        switch (convertible.GetTypeCode()) {
                            case TypeCode.Empty:
                            case TypeCode.Object:
                            case TypeCode.DBNull:
                            case TypeCode.Boolean:
                            case TypeCode.Char:
                            case TypeCode.DateTime:
                            case TypeCode.String:
                                break;
                            case TypeCode.SByte:
                                // Signed values are widened to eight bytes so that negative values
                                // are sign-extended; Update reads only Size bytes.
                                newBytes = BitConverter.GetBytes((long)convertible.ToSByte(CultureInfo.InvariantCulture));
                                break;
                            // A byte is widened to two bytes; zero padding in Update gives the
                            // same number at any size.
                            case TypeCode.Byte:
                                newBytes = BitConverter.GetBytes((short)convertible.ToByte(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.Int16:
                                newBytes = BitConverter.GetBytes((long)convertible.ToInt16(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.UInt16:
                                newBytes = BitConverter.GetBytes(convertible.ToUInt16(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.Int32:
                                newBytes = BitConverter.GetBytes((long)convertible.ToInt32(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.UInt32:
                                newBytes = BitConverter.GetBytes(convertible.ToUInt32(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.Int64:
                                newBytes = BitConverter.GetBytes(convertible.ToInt64(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.UInt64:
                                newBytes = BitConverter.GetBytes(convertible.ToUInt64(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.Single:
                                // Floating point values are set by their number, as decimals are.
                                SetValue(convertible.ToDecimal(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.Double:
                                SetValue(convertible.ToDecimal(CultureInfo.InvariantCulture));
                                break;
                            case TypeCode.Decimal:
                                SetValue((decimal)value);
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        // Only the integer cases set newBytes, and Update takes the first Size
                        // bytes. With Scale 2, writing the Int32 5 stores raw 5, which reads back
                        // as 0.05.
                        if (newBytes != null) {
                            Update(newBytes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The bounds are already divided by ScaleFactor and SetValue multiplies them back.
        /// Examples: bounds 10 and 100 give 10, bounds -50 and -5 give -5, bounds -10 and 10 give
        /// 0.
        /// </summary>
        private void SetDefault() {
            var descriptorInstance = Descriptor;
            var minimumRange = descriptorInstance.GetMinValue();
            var maximumRange = descriptorInstance.GetMaxValue();

            // Zero is chosen when the range contains it, otherwise the bound nearest zero: the
            // minimum if it is non-negative, and the maximum if both bounds are negative.
            if (minimumRange >= 0) {
                SetValue(minimumRange);
            } else if (maximumRange < 0) {
                SetValue(maximumRange);
            } else {
                SetValue(0.0M);
            }
        }

        /// <summary>
        /// Get the string representation of the current value. Includes the units if a
        /// units string is available.
        /// </summary>
        public override string GetValueString() {
            // A negative Scale gives a ScaleFactor of zero, since for Scale -1 the power 0.1 is
            // floored to 0; an empty string is returned instead of dividing by zero in Value.
            var descriptorInstance = Descriptor;
            var scaleFactor = descriptorInstance.ScaleFactor;
            if (scaleFactor == 0.0M) {
                return string.Empty;
            }
            var units = descriptorInstance.Units;

            if (String.IsNullOrEmpty(units)) {
                // String interpolation formats the decimal with the current culture.
                return $"{Value}";
            }
            return $"{Value} {units}";
        }

        /// <summary>
        /// Set the current value for this parameter from a string
        /// </summary>
        /// <param name="value">The string representation of the float value to be set</param>
        /// <returns>True if the string is a valid float, false otherwise</returns>
        public override bool SetValue(string value) {
            // Decimal.TryParse here uses the current culture, so the accepted decimal separator
            // follows it; text that does not parse leaves the value unchanged.
            decimal valueEntered;
            var validValue = Decimal.TryParse(value, out valueEntered);

            if (validValue) {
                try {
                    // On overflow the previous number was either never overwritten or put back
                    // from _bytes by GetSizedValue, so a false result means the stored value is
                    // unchanged.
                    SetValue(valueEntered);
                } catch (OverflowException) {
                    // A negative value for an unsigned parameter, or one past 64 bits.
                    validValue = false;
                }
            }

            return validValue;
        }

        public override void RestoreBytes(byte[] bytes) {
            Update(bytes);
        }

        /// <summary>
        /// The number is multiplied by ScaleFactor and cast to the integer type, which drops the
        /// fraction toward zero: with Scale 2, 12.345 becomes raw 1234. GetSizedValue then checks
        /// the size and rebuilds _bytes while the lock is still held.
        /// </summary>
        public void SetValue(decimal newValue) {
            lock (_lock) {
                if (_descriptor.Signed) {
                    _valueSigned = (Int64)(newValue * _descriptor.ScaleFactor);
                } else {
                    // A negative input throws an OverflowException from the ulong conversion, and
                    // so does a value too large for the size, from GetSizedValue.
                    _value = (UInt64) (newValue*_descriptor.ScaleFactor);
                }
                GetSizedValue();
            }
        }

        #endregion

        /// <summary>
        /// Export this value to a plaintext string
        /// </summary>
        public override string ExportValue() {
            // Uses the same zero ScaleFactor guard as GetValueString and gives the number without
            // units, in the form ImportValue parses.
            var descriptorInstance = Descriptor;
            var scaleFactor = descriptorInstance.ScaleFactor;
            if (scaleFactor == 0.0M) {
                return string.Empty;
            }
            return $"{Value}";
        }

        /// <summary>
        /// Parses and applies text exactly as SetValue(string) does, returning false for unparsable
        /// or overflowing text.
        /// </summary>
        public override bool ImportValue(string importText) {
            decimal valueEntered;
            var validValue = Decimal.TryParse(importText, out valueEntered);

            if (validValue) {
                try {
                    SetValue(valueEntered);
                } catch (OverflowException) {
                    validValue = false;
                }
            }

            return validValue;
        }
    }
}

using System;
using System.Globalization;

namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// A run-time instance of the BooleanParameterDescriptor class, allowing for the storage of
    /// boolean values (those that are either true or false)
    /// </summary>
    public class BooleanParameter : ControllerParameter {
        private bool _currentValue;
        private readonly object _lock = new object();

        public BooleanParameter(BooleanParameterDescriptor descriptor) : base(descriptor) {}

        public override object Value {
            get {
                lock (_lock) {
                    return _currentValue;
                }
            }
            set {
                // A boxed bool arrives here; a nullable cast on any other type yields no value and
                // falls through.
                var nullableBooleanValue = value as bool?;
                if (nullableBooleanValue.HasValue) {
                    lock (_lock) {
                        _currentValue = nullableBooleanValue.Value;
                    }
                } else if (value is IConvertible) {
                    lock (_lock) {
                        _currentValue = ((IConvertible)value).ToBoolean(CultureInfo.InvariantCulture);
                    }
                } else {
                    throw new ArgumentException("Expected a valid boolean for value");
                }
            }
        }

        /// <summary>
        /// Update the run-time instance of a boolean parameter descriptor with a sequence of
        /// bytes, as used by the controller when reading and setting its parameters
        /// </summary>
        /// <param name="source">The byte array (as received from the controller)</param>
        /// <param name="offset">The position in the array at which the value starts</param>
        /// <returns>The number of bytes consumed from the provided array</returns>
        public override int Update(byte[] source, int offset = 0) {
            // BitConverter reads one byte and treats any nonzero byte as true.
            var newValue = BitConverter.ToBoolean(source, offset);
            Value = newValue;

            // Reports the size of a serialized bool, one byte, as the count consumed.
            return BitConverter.GetBytes(newValue).Length;
        }

        /// <summary>
        /// Get the bytes from the source parameter definition
        /// </summary>
        /// <returns>An array of bytes that may be used by the controller to set this parameter's data</returns>
        public override byte[] GetBytes() {
            // Always produces a single byte, 1 for true and 0 for false.
            return BitConverter.GetBytes((bool)Value);
        }

        public override void RestoreBytes(byte[] bytes) {
            Update(bytes);
        }

        /// <summary>
        /// Set the current value of this parameter, according to the provided string value
        /// </summary>
        /// <param name="value">The string representation of the boolean value to be set</param>
        /// <returns>True if the string is a valid boolean string, false otherwise</returns>
        public override bool SetValue(string value) {
            bool valueEntered;
            // TryParse accepts "True"/"False" in any case with surrounding whitespace; anything
            // else leaves the value unchanged.
            var validValue = Boolean.TryParse(value, out valueEntered);

            if (validValue) {
                Value = valueEntered;
            }

            return validValue;
        }

        public override string GetValueString() {
            var booleanParameterDescriptor = (BooleanParameterDescriptor) DescriptorInstance;
            string descriptionToUse;

            // Use the descriptor's labels for the on and off states.
            if (_currentValue) {
                descriptionToUse = booleanParameterDescriptor.OnLabel;
            } else {
                descriptionToUse = booleanParameterDescriptor.OffLabel;
            }

            return descriptionToUse;
        }

        public override string ExportValue() {
            // Export writes "True" or "False", which ImportValue parses back.
            return _currentValue.ToString();
        }

        public override bool ImportValue(string importText) {
            bool newValue;
            var imported = Boolean.TryParse(importText, out newValue);
            if (imported) {
                Value = newValue;
            }
            return imported;
        }
    }
}

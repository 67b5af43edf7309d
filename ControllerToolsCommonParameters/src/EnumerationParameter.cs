/*
 * Holds an enumeration value by wrapping a run-time instance built from the descriptor's
 * BaseTypeDescriptor, to which value, byte, export and import operations are delegated. After a
 * change of the number, RefreshCurrentOption finds the option in AllowedValues whose value equals
 * it and caches it in _currentValue, which GetValueString turns into the option's name. Reads of
 * Value convert the wrapped number to Int64 or UInt64 according to the base descriptor's Signed
 * flag.
 */
using System;
using System.Linq;
using NLog;

namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// A run-time instance to store the value of the particular enumeration
    /// setting. This includes storing the name of the value that was selected.
    /// </summary>
    public class EnumerationParameter : ControllerParameter {
        private readonly object _lock = new object();
        /// <summary>
        /// Built once in the constructor; Value and RefreshCurrentOption only act when it is a
        /// NumericParameter.
        /// </summary>
        private ControllerParameter _underlyingInstance;
        /// <summary>
        /// The option matching the current number, or null when none matches, in which case
        /// GetValueString gives an empty string.
        /// </summary>
        private EnumerationParameterOption _currentValue;
        
        /// <summary>
        /// The descriptor's type is checked before the cast, so a wrong descriptor fails with an
        /// ArgumentException naming its actual type.
        /// </summary>
        public EnumerationParameter(ControllerParameterDescriptor descriptor) : base(descriptor) {
            if (!(descriptor is EnumerationParameterDescriptor)) {
                throw new ArgumentException(
                    "Expected descriptor of type EnumerationParameterDescriptor, received " +
                    descriptor.GetType().FullName,
                    "descriptor");
            }

            var castDescriptor = (EnumerationParameterDescriptor)descriptor;
            _underlyingInstance = castDescriptor.BaseTypeDescriptor.CreateStoreInstance();
        }

        /// <summary>
        /// Null is returned when the wrapped instance is not a NumericParameter.
        /// </summary>
        public override object Value {
            get {
                var numericParameter = _underlyingInstance as NumericParameter;
                if (numericParameter != null) {
                    var numericValue = numericParameter.Value;
                    if (numericParameter.Descriptor.Signed) {
                        return Convert.ToInt64(numericValue);
                    }
                    return Convert.ToUInt64(numericValue);
                }
                return null;
            }
            // The value goes to the wrapped parameter as given, so a boxed integer such as an
            // option's value is stored as raw bytes; the cached option is then refreshed under the
            // same lock.
            set {
                lock (_lock) {
                    _underlyingInstance.Value = value;
                    RefreshCurrentOption();
                }
            }
        }

        public EnumerationParameterDescriptor Descriptor {
            get { return DescriptorInstance as EnumerationParameterDescriptor; }
        }

        /// <summary>
        /// FirstOrDefault means the earlier option wins when two share a value. An option value
        /// outside the 64-bit type's range throws OverflowException, which is logged and counts as
        /// no match, so the search goes on. With no match _currentValue becomes null; when the
        /// wrapped instance is not numeric it is left unchanged.
        /// </summary>
        private void RefreshCurrentOption() {
            var numericParameter = _underlyingInstance as NumericParameter;
            if (numericParameter != null) {
                var currentValue = numericParameter.Value;
                if (numericParameter.Descriptor.Signed) {
                    _currentValue = Descriptor.AllowedValues.FirstOrDefault(
                            option => {
                                try {
                                    var val = Convert.ToInt64(option.Value);
                                    return val == Convert.ToInt64(currentValue);
                                } catch (OverflowException ex) {
                                    Log.Error(ex,"Overflow exception");
                                    return false;
                                }
                            });
                } else {
                    _currentValue = Descriptor.AllowedValues.FirstOrDefault(
                        option => {
                            try {
                                var val = Convert.ToUInt64(option.Value);
                                return val == Convert.ToUInt64(currentValue);
                            }
                            catch (OverflowException ex) {
                                Log.Error(ex, "Overflow exception");
                                return false;
                            }
                        });
                }
            }
        }

        public override int Update(byte[] source, int offset) {
            var bytes = _underlyingInstance.Update(source, offset);

            lock (_lock) {
                // The matching option follows the number just read, as after every write.
                RefreshCurrentOption();
            }
            
            return bytes;
        }

        public override byte[] GetBytes() {
            return _underlyingInstance.GetBytes();
        }

        public override void RestoreBytes(byte[] bytes) {
            _underlyingInstance.RestoreBytes(bytes);
        }

        public override bool SetValue(string value) {
            var enumerationDescriptorInstance = Descriptor;
            if (enumerationDescriptorInstance != null) {
                // Names are compared with ==, so the match is exact and case-sensitive; an unknown
                // name returns false and leaves the value unchanged.
                var optionUsingValue = enumerationDescriptorInstance.AllowedValues.FirstOrDefault(v => v.Name == value);
                if (optionUsingValue != null)
                {
                    Value = optionUsingValue.Value;
                    return true;
                }
            }

            return false;
        }

        public override string GetValueString() {
            return _currentValue == null ? string.Empty : _currentValue.Name;
        }

        /// <summary>
        /// The exported text is the wrapped parameter's number, not the option name.
        /// </summary>
        public override string ExportValue() {
            var numeric = _underlyingInstance as NumericParameter;
            return numeric.ExportValue();
        }

        /// <summary>
        /// The option is refreshed whether or not the import succeeded, so the name always follows
        /// the stored number.
        /// </summary>
        public override bool ImportValue(string importText) {
            var imported = _underlyingInstance.ImportValue(importText);
            RefreshCurrentOption();
            return imported;
        }

        static readonly Logger Log = LogManager.GetLogger("EnumerationParameter");
    }
}

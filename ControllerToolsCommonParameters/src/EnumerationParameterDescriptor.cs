using System.Collections.Generic;
using System.Linq;

namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// Type of ControllerParameterDescriptor which is capable of storing a list of
    /// EnumerationParatermOption decriptions, which may be referenced to determine parameter
    /// equality based on integer values.
    /// </summary>
    public class EnumerationParameterDescriptor : ControllerParameterDescriptor {

        /// <summary>
        /// Must be assigned before CreateStoreInstance is called.
        /// </summary>
        public ControllerParameterDescriptor BaseTypeDescriptor { get; set; }

        /// <summary>
        /// Values are compared as numbers with the parameter value, whatever their boxed type.
        /// </summary>
        public IList<EnumerationParameterOption> AllowedValues { get; set; }

        public EnumerationParameterDescriptor(uint id, string name) : base(ParameterType.Enumeration, id, name) {
            AllowedValues = new List<EnumerationParameterOption>();
        }

        public override string Validate(ControllerParameter parameter) {
            var enumerationParameter = parameter as EnumerationParameter;
            if (enumerationParameter != null) {
                return Validate(enumerationParameter);
            } else throw new System.InvalidOperationException(
                $"Cannot validate instance of provided type ({parameter?.GetType().FullName ?? "null"})");
        }

        /// <summary>
        /// With no matching option the value is reported as out of range.
        /// </summary>
        private string Validate(EnumerationParameter parameter) {
            if (parameter.ValueError) {
                return "Unable to retrieve/set value";
            }

            foreach (var enumerationOption in AllowedValues) {
                // The parameter value is a boxed Int64 or UInt64, so both are compared as numbers
                // whatever integer type the option is stored as.
                if (System.Convert.ToDecimal(parameter.Value) == System.Convert.ToDecimal(enumerationOption.Value)) {
                    return null;
                }
            }

            return "Value outside specified range";
        }

        /// <summary>
        /// Checks to see if the current descriptor is valid
        /// </summary>
        /// <returns>Error message if validation fails, null otherwise</returns>
        public override string Validate() {
            // An empty list would also make CreateStoreInstance fail when it takes the first
            // option.
            if (AllowedValues.Count == 0) {
                return "Must have at least one value";
            }
            
            if (!CheckForDuplicateNames()) {
                return "All value names must be unique";
            }

            return null;
        }

        /// <summary>
        /// Duplicates collapse in the set, so for names {A, B, A} the count is 2 against 3 options
        /// and the check fails.
        /// </summary>
        private bool CheckForDuplicateNames() {
            var hashSet = new HashSet<string>(
                AllowedValues.Select(v => v.Name));

            return hashSet.Count == AllowedValues.Count;
        }

        public override ControllerParameter CreateStoreInstance() {
            if (BaseTypeDescriptor == null) {
                throw new System.InvalidOperationException("Must assign the base type descriptor first.");
            }

            // The first option becomes the initial value; an empty list throws here.
            var returnParameter = new EnumerationParameter(this) {
                                    Value = AllowedValues[0].Value
                                };

            return returnParameter;

        }
    }
}

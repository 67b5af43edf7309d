namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// This class is descriptor for a boolean configuration parameter for the
    /// controller, allowing for the specification of parameters such as
    /// name, id and friendly names for boolean on (1) and boolean off (0) states
    /// </summary>
    public class BooleanParameterDescriptor : ControllerParameterDescriptor {
        public const string DefaultOnLabel = "On";
        public const string DefaultOffLabel = "Off";

        public BooleanParameterDescriptor(uint id, string name)
            : base(ParameterType.Boolean, id, name) {
            OnLabel = DefaultOnLabel;
            OffLabel = DefaultOffLabel;
        }

        public string OnLabel { get; set; }
        public string OffLabel { get; set; }

        public string Validate(BooleanParameter parameter) {
            // Only the error flag is checked; any stored bool is within range.
            if (parameter.ValueError) {
                return "Unable to retrieve/set value";
            }

            return null;
        }

        public override string Validate(ControllerParameter parameter) {
            var booleanParameter = parameter as BooleanParameter;
            // Parameters of any other type are rejected with an exception rather than an error
            // message.
            if (booleanParameter != null) {
                return Validate(booleanParameter);
            }
            throw new System.ArgumentException("Incorrect type of parameter");
        }

        /// <summary>
        /// Create a run-time instance of the descriptor, for storage of the current
        /// value
        /// </summary>
        public override ControllerParameter CreateStoreInstance() {
            return new BooleanParameter(this);
        }

        /// <summary>
        /// A boolean descriptor has no settings that can be invalid, so it always passes.
        /// </summary>
        public override string Validate() {
            return null;
        }
    }
}

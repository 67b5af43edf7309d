namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// Class used to store a single option on a drop-down menu of enumerations.
    /// Provides for the name of the option and the value to assign to any associated
    /// numeric parameter
    /// </summary>
    public class EnumerationParameterOption {
        /// <summary>
        /// The name must be unique within a descriptor and is used for lookup by SetValue.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Raw number assigned to the base numeric store.
        /// </summary>
        public object Value { get; set; }
    }
}

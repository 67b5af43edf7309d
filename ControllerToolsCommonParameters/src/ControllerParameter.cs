namespace ControllerTools.Common.Parameters {
    /// <summary>
    /// Base for run-time values; each instance keeps the descriptor it was created from, and
    /// subclasses define the byte and text conversions.
    /// </summary>
    public abstract class ControllerParameter {
        public abstract object Value { get; set; }
        /// <summary>
        /// Updates this instance based on the provided array of bytes
        /// </summary>
        /// <param name="source">The source. Assumes that source byts align properly with size of data type</param>
        /// <param name="offset">The position in the source at which the value starts</param>
        /// <returns>The number of bytes consumed by this parameter</returns>
        public abstract int Update(byte[] source, int offset = 0);
        public abstract byte[] GetBytes();
        public abstract void RestoreBytes(byte[] bytes);
        public abstract bool SetValue(string value);
        public abstract string ExportValue();
        public abstract bool ImportValue(string importText);

        protected ControllerParameter(ControllerParameterDescriptor descriptor) {
            DescriptorInstance = descriptor;
            ValueError = false;
        }
    
        #region Properties
        public ControllerParameterDescriptor Descriptor {
            get { return DescriptorInstance; }
        }

        /// <summary>
        /// The flag is not read or set by any code in this library.
        /// </summary>
        public bool Include { get; set; }
        public bool ValueError { get; set; }
        protected ControllerParameterDescriptor DescriptorInstance { get; set; }
        #endregion
    
        public virtual string GetValueString() {
            // A null value displays as an empty string.
            return Value == null ? string.Empty : Value.ToString();
        }
    }
}

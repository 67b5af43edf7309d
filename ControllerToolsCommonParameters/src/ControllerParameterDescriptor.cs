using System;

namespace ControllerTools.Common.Parameters
{
    /// <summary>
    /// Abstract class from which to derive types that can serve as data holders for instancs of 
    /// unique type class (one for each parameter type).
    /// </summary>
    public abstract class ControllerParameterDescriptor
    {
        #region properties
        /// <summary>
        /// Textual description of the parameter.
        /// </summary>
        private string description;
        /// <summary>
        /// Locally specific id value for this type.
        /// </summary>
        private uint id;
    
        /// <summary>
        /// Descriptive name of the parameter - should be unique.
        /// </summary>
        private string name;

        /// <summary>
        /// Gets/sets the parameter's named type
        /// </summary>
        private ParameterType parameterType;

        /// <summary>
        /// Gets/sets whether user is expected/allowed to update a parameter of this type
        /// </summary>
        public bool ReadOnly { get; set; }
        #endregion
        #region methods
        /// <summary>
        /// Validates a parameter instance for type-specific validity, returning null when the parameter specified is valid
        /// or a failure description string when the parameter has type-specific limits.
        /// <param name="parameter">The parameter to validate</param>
        /// <returns>A failure description string when the parameter specified is invalid, else null</returns>
        /// </summary>
        public abstract string Validate(ControllerParameter parameter);
        /// <summary>
        /// Validates the descriptor configuration.
        /// <returns>A failure description string when the configuration is invalid, else null</returns>
        /// </summary>
        public abstract string Validate();
        /// <summary>
        /// Creates an instance of a controller parameter from this describer.
        /// </summary>
        /// <returns>A hollow parameter for this type loaded with default values.</returns>
        public abstract ControllerParameter CreateStoreInstance();
        #endregion
        #region construction
        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="type">Specifies the predefined parameter type.  This cannot be over-ridden.</param>
        /// <param name="id"> Locally specific id value for this type. Use a different id for each device and application</param>
        /// <param name="name">The descriptive name of this parameter. This value cannot be null and should be unique.</param>
        protected ControllerParameterDescriptor(ParameterType type, uint id, string name)
        {
            
            parameterType = type;
            this.id = id;
            this.name = name;
            // Both constructors default to list inclusion, so only parameters carried inside a
            // device return list need to clear this afterwards.
            IncludeInList = true;
            // Throwing here aborts construction even though the fields were already assigned, so
            // this constructor never returns a descriptor with a null name.
            if (name == null)
            {
                throw new ArgumentNullException("Invalid parameter specification - name required");
            }

        }
        #endregion

        /// <summary>
        /// Alternate constructor.
        /// Does not set the type, id or name; these must be set by the derived class.
        /// </summary>
        /// <param name="id">Locally specific id value for this type (not stored).</param>
        /// <param name="type">The predefined parameter type (not stored).</param>
        /// <param name="name">The descriptive name of this parameter (not stored).</param>
        protected ControllerParameterDescriptor(uint id, ParameterType type, string name)
        {
            // This constructor stores none of its arguments and runs no null check. Id stays 0,
            // Name stays null and ParameterType keeps its default until the derived class sets
            // them.
            IncludeInList = true;
        }
        #region properties

        /// <summary>
        /// Textual description of the parameter.
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Locally specific id value for this type.
        /// </summary>
        public uint Id
        {
            get { return id; }
            // Nothing here enforces uniqueness; callers must keep ids distinct per device and
            // application.
            set { id = value; }
        }

   
    
        /// <summary>
        /// Descriptive name of the parameter - should be unique.
        /// </summary>
        public string Name
        {
            get { return name; }
            // The setter stores any value, including null, without the check the standard
            // constructor applies.
            set { name = value; }
        }

        /// <summary>
        /// The units of the parameter.
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// Gets/sets whether this type is meant to be transfered via the lists.  Parameters
        /// that are not devices themselves, but are sent as part of a device return list need to have 
        /// this set to false.
        /// </summary>
        public bool IncludeInList { get; set; }

        /// <summary>
        /// Gets/sets the target device for state-change-parameters.  When not
        /// specified, the parameter is not routed to a remote device.
        /// </summary>
        public string TargetDevice { get; set; }
        /// <summary>
        /// True when explicitly routed to remote device; false when targeted for mirroring.
        /// </summary>
        public bool IsRoutedParameter
        {
            get
            {
                // Null, empty and whitespace-only targets all count as not routed, so a
                // TargetDevice of "  " yields false, the same as an unset one.
                return !String.IsNullOrWhiteSpace(TargetDevice);
            }
        }

        /// <summary>
        /// Gets/sets the parameter's named type
        /// </summary>
        public ParameterType ParameterType
        {
            get { return parameterType; }
            set { parameterType = value; }
        }
        #endregion
    }
}

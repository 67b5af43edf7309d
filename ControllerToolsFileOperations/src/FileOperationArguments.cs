using System;
using System.Collections.Generic;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A base class that represents a file operation argument object
    /// </summary>
    public class FileOperationArguments
    {
        #region Properties

        /// <summary>
        /// Holds the type of file operation being requested, this value will be set to
        /// one of the operation types when a call is made to start the operation.
        /// </summary>
        public FileOperation Operation { get; set; }

        /// <summary>
        /// Holds flag that indicates if the operation was cancelled
        /// </summary>
        /// <remarks>
        /// If this flag is set to true then the operation was cancelled and an error has been 
        /// reported to a result handler, so the result handler will NOT be called.  If this
        /// flag is false then the operation completed or has not begun, in this case, the
        /// result handler will be called on an operation cancellation.
        /// </remarks>
        public bool OperationCancelled { get; set; }

        /// <summary>
        /// A collection of named argument values.
        /// </summary>
        /// <remarks>
        /// To add arguments, this property is initialized to a new <see cref="Dictionary<String, Object>"/> instance.
        /// Please use this value to add named arguments of any kind for use by the derived operation class.
        /// </remarks>
        protected Dictionary<String, Object> Arguments { get; private set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Handles initialization of the base class, subclasses should not forget to call this.
        /// </summary>
        protected FileOperationArguments()
        {
            // Initialize the arguments collection
            Arguments = new Dictionary<String, Object>();
        }

        /// <summary>
        /// Method used to set a named argument value
        /// </summary>
        /// <param name="argumentName">Holds the named argument</param>
        /// <param name="value">Holds the argument's value</param>
        protected void SetArgument(String argumentName, Object value)
        {
            // Check for the key
            if (false == Arguments.ContainsKey(argumentName))
            {
                // Add the argument and return
                Arguments.Add(argumentName, value);
                // Returning early keeps the dictionary lookups to one per add; the indexer below
                // only replaces an existing key.
                return;
            }

            // Update the argument
            Arguments[argumentName] = value;
        }

        /// <summary>
        /// Method used to retrieve an argument with the given name.
        /// </summary>
        /// <param name="argumentName">Holds the named argument</param>
        /// <returns>Returns null if the argument does not exist, or if the argument has a null value.  If the argument exists and has a value the value is returned.</returns>
        protected Object GetArgument(String argumentName)
        {
            // Attempt to acquire the argument
            Object result = null;
            // A key that was never set and a key set to null both return null, so callers cannot
            // tell the two apart.
            return (Arguments.TryGetValue(argumentName, out result) ? result : null);
        }
        #endregion Methods
    }
    /// <summary>
    /// A <see cref="FileOperationArguments"/> object for directory listing operations.
    /// </summary>
    public class DirectoryListingArguments : FileOperationArguments
    {
        #region Properties

        /// <summary>
        /// Holds the path to list on the device.
        /// </summary>
        public String Path
        {
            // The cast returns null when Path was never set.
            get { return (String)GetArgument("Path"); }
            // Setting Path again replaces the stored value rather than adding a duplicate key.
            set { SetArgument("Path", value); }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates a new <see cref="DirectoryListingArguments"/> instance.
        /// </summary>
        public DirectoryListingArguments()
        {
            // Set the operation
            Operation = FileOperation.DirectoryListing;
        }
        #endregion Methods
    }

    /// <summary>
    /// A <see cref="FileOperationArguments"/> object for file remove operations
    /// </summary>
    public class FileRemoveArguments : FileOperationArguments
    {
        #region Properties

        /// <summary>
        /// Holds the relative path to a file on the device to be removed
        /// </summary>
        public String FilePathOnDevice 
        {
            // The key string must match the one in the setter, or the getter returns null.
            get { return (String)GetArgument("FilePathOnDevice"); }
            // Stored in the shared Arguments dictionary under the same key name that the read and
            // write argument classes use.
            set { SetArgument("FilePathOnDevice", value); }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates a new <see cref="FileRemoveArguments"/> instance.
        /// </summary>
        public FileRemoveArguments()
        {
            // Setup the operation that is to be performed
            Operation = FileOperation.RemoveFile;
        }
        #endregion Methods
    }
}

using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A <see cref="FileOperationArguments"/> object for file write operations
    /// </summary>
    [CLSCompliant(false)]
    public class FileWriteArguments : FileOperationArguments
    {
        #region Properties

        /// <summary>
        /// Holds the relative path to a file on the device to be written
        /// </summary>
        public String FilePathOnDevice 
        {
            // The cast returns null when the device path was never set.
            get { return (String)GetArgument("FilePathOnDevice"); }
            set { SetArgument("FilePathOnDevice", value); }
        }

        /// <summary>
        /// Holds the fully qualified path on the local system to read
        /// </summary>
        public String FilePathOnHost
        {
            // The cast returns null when the host path was never set.
            get { return (String)GetArgument("FilePathOnHost"); }
            set { SetArgument("FilePathOnHost", value); }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates a new <see cref="FileWriteArguments"/> instance.
        /// </summary>
        public FileWriteArguments()
        {
            // Indicate the desired operation type
            Operation = FileOperation.OpenFileWrite;
        }
        #endregion Methods
    }
}

using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A <see cref="FileOperationArguments"/> object for file read operations
    /// </summary>
    [CLSCompliant(false)]
    public class FileReadArguments : FileOperationArguments
    {
        #region Properties

        /// <summary>
        /// Holds the relative path to a file on the device to be read
        /// </summary>
        public String FilePathOnDevice 
        {
            // The cast returns null when the device path was never set.
            get { return (String)GetArgument("FilePathOnDevice"); }
            set { SetArgument("FilePathOnDevice", value); }
        }

        /// <summary>
        /// Holds the fully qualified path on the local system to write
        /// </summary>
        public String FilePathOnHost
        {
            // The cast returns null when the host path was never set.
            get { return (String)GetArgument("FilePathOnHost"); }
            set { SetArgument("FilePathOnHost", value); }
        }

        /// <summary>
        /// Holds the expected file size of the file to be read
        /// </summary>
        public UInt32 FileSize
        {
            // Unboxing a null to UInt32 throws NullReferenceException, so FileSize must be set
            // before it is read.
            get { return (UInt32)GetArgument("FileSize"); }
            // The value is boxed as a UInt32, so the unboxing cast in the getter matches it
            // exactly.
            set { SetArgument("FileSize", value); }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates a new <see cref="FileReadArguments"/> instance.
        /// </summary>
        public FileReadArguments()
        {
            // Indicate the desired operation type
            Operation = FileOperation.OpenFileRead;
        }
        #endregion Methods
    }
}

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// An enumeration that represents the type of file operation that a command is intended to perform.
    /// </summary>
    public enum FileOperation
    {
        /// <summary>
        /// The command is to initiate a listing of a directory.
        /// </summary>
        DirectoryListing = 0,

        /// <summary>
        /// The command is to open a file for reading.
        /// </summary>
        OpenFileRead = 1,

        /// <summary>
        /// The command is to open a file for writing.
        /// </summary>
        OpenFileWrite = 2,

        /// <summary>
        /// The command is to close a file.
        /// </summary>
        CloseFile = 3,

        /// <summary>
        /// The command is to remove a file
        /// </summary>
        RemoveFile = 4,
    }
}

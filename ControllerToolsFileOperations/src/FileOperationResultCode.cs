namespace ControllerTools.FileOperations
{
    /// <summary>
    /// An enumeration that represents the result code after an operaiton such as a directory listing
    /// or a file opeation has been performed.  This enumerated value is typically passed back in the
    /// reponse packet with the operation code.
    /// </summary>
    public enum FileOperationResultCode
    {
        /// <summary>
        /// The operation was a success.
        /// </summary>
        Success = 0,

        /// <summary>
        /// A low-level disk error occured.
        /// </summary>
        DiskError = 1,

        /// <summary>
        /// A file name is too long
        /// </summary>
        FileNameTooLong = 2,

        /// <summary>
        /// The specified file was not found.
        /// </summary>
        FileNotFound = 3,

        /// <summary>
        /// The specified file index is to large
        /// </summary>
        InvalidIndex = 4,

        /// <summary>
        /// The specified file is already open.
        /// </summary>
        IndexInUse = 5,

        /// <summary>
        /// The operation requested is not supported.
        /// </summary>
        OperationNotSupported = 6,

        /// <summary>
        /// All file information was not received during a directory listing request.
        /// </summary>
        FileListingNotComplete = 7
    }
}

using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A class for holding the file information about a file as returned by a call to
    /// <see cref="DirectoryListingParser.GetDirectoryListing(ControllerTools.Common.Device.Packet)"/>.
    /// </summary>
    [CLSCompliant(false)]
    public class ControllerFileInformation
    {

        #region Properties

        /// <summary>
        /// Holds the name of the file item <see cref="Name">Name property</see>.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Holds the size of the file item <see cref="Size">Size property</see>.
        /// </summary>
        public UInt32 Size { get; set; }

        /// <summary>
        /// Holds the modified date of the file item <see cref="Date">Date property</see>.
        /// </summary>
        public UInt16 Date { get; set; }

        /// <summary>
        /// Holds the modified time of the file item <see cref="Time">Time property</see>.
        /// </summary>
        public UInt16 Time { get; set; }

        #endregion Properties
    }
}

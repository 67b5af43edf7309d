using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A class used to format a request for a <see cref="FileOperation.DirectoryListing"/> operation
    /// that opens a directory for listing the file contents within a directory.
    /// </summary>
    [CLSCompliant(false)]
    public class DirectoryListRequestFormatter : FileRequestFormatter
    {

        #region Methods

        /// <summary>
        /// Creates a packet with a header that identifies the packet as a command packet type with a length of 0,
        /// prefills the packet with the <see cref="FileOperation.DirectoryListing"/> operation command.
        /// </summary>
        /// <param name="address">Holds the address of the device that the packet is intended.</param>
        public override void CreatePacket(byte address)
        {
            // Create the base packet
            base.CreatePacket(address);

            // Set the operation type
            SetOperationType(FileOperation.DirectoryListing);
        }

        #endregion Methods
    }
}

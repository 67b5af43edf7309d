using ControllerTools.Common.Device;
using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A base class that is used to format requests that do not require any special argument or payload information.
    /// Examples are <see cref="FileOperation.CloseFile"/> and <see cref="FileOperation.DirectoryListing"/>.
    /// </summary>
    [CLSCompliant(false)]
    public abstract class FileRequestFormatter : PacketFormatter
    {

        #region Constants

        /// <summary>
        /// Holds the offset to the operation of the command to be sent to the controller.
        /// </summary>
        public const int OperationOffset = 0;

        /// <summary>
        /// Holds the size of the file operation element.
        /// </summary>
        public const int OperationSize = 1;

        /// <summary>
        /// Holds the offset to the file index of the command to be sent to the controller.
        /// </summary>
        public const int IndexOffset = OperationOffset + OperationSize;

        /// <summary>
        /// Holds the size of the file index element.
        /// </summary>
        public const int IndexSize = 1;

        #endregion Constants

        #region Methods

        /// <summary>
        /// Creates a packet with a header that identifies the packet as a command packet type with a length of 0.
        /// </summary>
        /// <param name="address">Holds the address of the device that the packet is intended.</param>
        public override void CreatePacket(byte address)
        {
            // Set the packet to our standard packet
            Packet = new Packet(PacketType.FileOperation);

            // Initialize the packet header
            Packet.InitializeHeader(address);
        }

        /// <summary>
        /// Sets the <paramref name="operation">type of operation</paramref> that this command packet should represent.
        /// </summary>
        /// <param name="operation">Holds the operation to set in the command packet.</param>
        protected void SetOperationType(FileOperation operation)
        {
            // Append the value to the end of the packet
            Packet.Append((byte)operation);

            // Update the packet length
            Packet.UpdateLength();
        }

        #endregion Methods
    }
}

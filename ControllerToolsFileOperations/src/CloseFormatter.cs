using ControllerTools.Common.Device;
using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A class used to format a request to close a file that is open on a device.
    /// <see cref="FileOperation.CloseFile"/>.
    /// </summary>
    [CLSCompliant(false)]
    public class CloseFormatter : PacketFormatter
    {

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
        /// Finishes the packet with the command related elements and applies the CRC to the end of the packet.
        /// </summary>
        public override void CompletePacket()
        {
            // Append the operation command
            Packet.Append((byte)FileOperation.CloseFile);

            // Append the file index value, which is reserved and set to 0
            Packet.Append((byte)0);

            // Update the packet length value since we changed the payload
            Packet.UpdateLength();

            // Add a crc to the packet
            PacketCrc.ApplyCrc(Packet);
        }

        #endregion Methods
    }
}

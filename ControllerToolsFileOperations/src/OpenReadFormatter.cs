using ControllerTools.Common.Device;
using System;
using System.Text;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A class used to format a request to open a file on the device for read operations.
    /// <see cref="FileOperation.OpenFileRead"/>.
    /// </summary>
    [CLSCompliant(false)]
    public class OpenReadFormatter : PacketFormatter
    {

        #region Properties

        /// <summary>
        /// Holds the filename that is intended to be opened on the device.
        /// </summary>
        public String FileName { get; set; }

        #endregion Properties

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
            // Create the location value for the open and fill it to all 0xFF, this is an unused
            // sequence of bytes for this operation
            Byte[] abLocation = new Byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

            // Append the operation command
            Packet.Append((byte)FileOperation.OpenFileRead);

            // Append the file index value, which is reserved and set to 0
            Packet.Append((byte)0);

            // Add the unused location values
            Packet.Append(abLocation);

            // Convert the file name to raw characters and append them
            Packet.Append(Encoding.ASCII.GetBytes(FileName));
            // The terminating zero marks where the name ends on the wire. ASCII encoding turns
            // characters outside ASCII into '?'.
            Packet.Append((byte)0);

            // Update the packet length value since we changed the payload
            Packet.UpdateLength();

            // Add a crc to the packet
            PacketCrc.ApplyCrc(Packet);
        }

    }
}

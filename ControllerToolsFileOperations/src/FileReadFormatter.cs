using ControllerTools.Common.Device;
using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A class used to format a request for a read of a file chunk from a file that is open on the device.
    /// </summary>
    [CLSCompliant(false)]
    public class FileReadFormatter : PacketFormatter
    {

        /// <summary>
        /// Gets or sets the offset within the file to read from
        /// </summary>
        public UInt32 Offset { get; set; }

        /// <summary>
        /// Gets or sets the length of data to pull from the file
        /// </summary>
        public UInt32 Length { get; set; }

        #region Methods

        /// <summary>
        /// Initializes the formatter to an offset of 0xffffffff and length of 0xffffffff
        /// </summary>
        public FileReadFormatter()
        {
            // This is the value used when no offset is set; it is written out as four
            // little-endian bytes, all 0xFF.
            Offset = 0xffffffff;
            Length = 0xffffffff;
        }

        /// <summary>
        /// Creates a packet with a header that identifies the packet as a command packet type with a length of 0.
        /// </summary>
        /// <param name="address">Holds the address of the device that the packet is intended.</param>
        public override void CreatePacket(byte address)
        {
            // Set the packet to our standard packet
            Packet = new Packet(PacketType.FileRead);

            // Initialize the packet header
            Packet.InitializeHeader(address);
        }

        /// <summary>
        /// Finishes the packet with the command related elements and applies the CRC to the end of the packet.
        /// </summary>
        public override void CompletePacket()
        {
            // Append the file index value, which is typically set to 0
            Packet.Append((byte)0);

            // Append the position and range arguments
            Packet.Append(BitConverter.GetBytes(Offset));
            // BitConverter follows host byte order, so on little-endian hosts a length of 512 is
            // sent as 00 02 00 00. The payload is one index byte followed by the offset and then
            // the length.
            Packet.Append(BitConverter.GetBytes(Length));

            // Update the packet length value since we changed the payload
            Packet.UpdateLength();

            // Add a crc to the packet
            PacketCrc.ApplyCrc(Packet);
        }

        #endregion Methods
    }
}

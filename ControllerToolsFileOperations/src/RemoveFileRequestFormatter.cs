using ControllerTools.Common.Device;
using System;
using System.Text;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A class used to format a request to remove a file on the device in a directory
    /// </summary>
    class RemoveFileRequestFormatter : PacketFormatter
    {

        #region Properties

        /// <summary>
        /// Holds the filename that is intended to be removed on the device.
        /// </summary>
        public String FileName { protected get; set; }
        #endregion Properties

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
        /// Finishes the packet with the command related elements to delete a file: the operation, the file index,
        /// seven unused location bytes and the null terminated file name, then applies the CRC.
        /// </summary>
        public override void CompletePacket()
        {
            // Create the location value for the open and fill it to all 0xFF, this is an unused
            // sequence of bytes for this operation
            Byte[] abLocation = new Byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

            // Append the operation command, DELETE FILE/0x04
            Packet.Append((byte)FileOperation.RemoveFile);

            // Append the file index value, which is reserved and set to 0
            Packet.Append((byte)0);

            // Add the unused location values
            Packet.Append(abLocation);

            // Convert the file name to raw characters and append them
            Packet.Append(Encoding.ASCII.GetBytes(FileName));
            // The terminating zero marks where the name ends on the wire. The getter is protected,
            // so outside code can set the name but cannot read it back.
            Packet.Append((byte)0);

            // Update the packet length value since we changed the payload
            Packet.UpdateLength();

            // Add a crc to the packet
            PacketCrc.ApplyCrc(Packet);
        }
        #endregion Methods
    }
}

using ControllerTools.Common.Device;
using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A class used to format a request for a write of a file chunk to a file that is open on the device.
    /// </summary>
    [CLSCompliant(false)]
    public class FileWriteFormatter : PacketFormatter
    {
        /// <summary>
        /// Holds the data furnished via <see cref="SetData(byte[])"/>
        /// </summary>
        private byte[] _data = null;

        #region Methods

        /// <summary>
        /// Creates a packet with a header that identifies the packet as a command packet type with a length of 0.
        /// </summary>
        /// <param name="address">Holds the address of the device that the packet is intended.</param>
        public override void CreatePacket(byte address)
        {
            // Set the packet to our standard packet
            Packet = new Packet(PacketType.FileWrite);

            // Initialize the packet header
            Packet.InitializeHeader(address);
        }

        /// <summary>
        /// Makes it possible to add data to write in the packet chunk. Would be appended to
        /// packet in <see cref="CompletePacket()"/>
        /// </summary>
        /// <param name="data">Populated byte array</param>
        public void SetData(byte[] data)
        {
            // The array reference is kept rather than copied, so changes made before
            // CompletePacket appear in the packet.
            _data = data;
        }

        /// <summary>
        /// Finishes the packet with the command related elements and applies the CRC to the end of the packet.
        /// </summary>
        public override void CompletePacket()
        {
            // Create a location array for the file write
            byte[] abLocation = new byte[] { 0xff, 0xff, 0xff, 0xff };

            // Append the file index value, which is reserved and set to 0
            Packet.Append((byte)0);

            // Append location value
            Packet.Append(abLocation);

            // Append the data to be written
            Packet.Append(_data);

            // Update the packet length value since we changed the payload
            Packet.UpdateLength();

            // Add a crc to the packet
            PacketCrc.ApplyCrc(Packet);
            
        }
        #endregion Methods
    }
}

using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Performs serialization for CAN Messages. This converts a CAN message into the data array that a CanMessagePacket
    /// expects for its payload.
    /// </summary>
    public class CanMessageFormatter : PacketFormatter
    {
        /// <summary>
        /// The packet type must match the type CanMessageUnpacker accepts.
        /// </summary>
        public override void CreatePacket(Byte address)
        {
            Packet = new Packet(PacketType.CanMessage);
            Packet.InitializeHeader(address);
        }


        /// <summary>
        /// Adds a single CAN message to the packet.
        /// </summary>
        /// <param name="canMessage"></param>
        public void AddCanMessage(CanMessage canMessage)
        {
            // setup the flags
            byte extendedIdFlag = Convert.ToByte(canMessage.ExtendedId);
            byte requestFlag = Convert.ToByte(canMessage.Request);

            // Flags byte: the bus goes in bits 4-7, extended ID in bit 0 and request in bit 1. The
            // unpacker's offsets are used so both sides agree.
            byte flags = (byte)((byte)canMessage.Bus << CanMessageUnpacker.FlagsCanBusOffset |
                                extendedIdFlag << CanMessageUnpacker.FlagsExtendedOffset |
                                requestFlag << CanMessageUnpacker.FlagsRequestOffset);

            // Each call appends a 14-byte record (4 ID, 1 flags, 1 length, 8 data) in machine byte
            // order.
            Packet.Append(BitConverter.GetBytes(canMessage.Id)); // Add the ID (32 bit unsigned integer)
            Packet.Append(flags); // Add the flags
            Packet.Append((byte)canMessage.Data.Length); // Add the message size

            // Create a 8 element buffer and copy the data into it. This will pad the end of the array with 0's
            byte[] data = new byte[8];
            // Data.Length is at most 8 because SetData enforces it, so this copy always fits the
            // buffer.
            Array.Copy(canMessage.Data, data, canMessage.Data.Length);

            Packet.Append(data); // Add the data
            Packet.UpdateLength();
        }

    }
}

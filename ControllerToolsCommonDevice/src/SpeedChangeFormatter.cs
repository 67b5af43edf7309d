/*
 * Builds a SpeedChangeRequest: CreatePacket always starts a new packet, and AddData appends the
 * speed as four bytes in the machine's byte order, then updates the length.
 */
using System;

namespace ControllerTools.Common.Device
{
    public class SpeedChangeFormatter : PacketFormatter
    {
        public override void CreatePacket(Byte address)
        {
            Packet = new Packet(PacketType.SpeedChangeRequest);
            Packet.InitializeHeader(address);
        }
        
        public void AddData(UInt32 speed)
        {
            Packet.Append(BitConverter.GetBytes(speed));
            Packet.UpdateLength();
        }

    }
}

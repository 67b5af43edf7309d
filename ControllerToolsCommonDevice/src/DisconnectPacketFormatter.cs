using System;

namespace ControllerTools.Common.Device
{
    public class DisconnectPacketFormatter : PacketFormatter
    {
        public const int MaxPacketLength = 10;

        /// <summary>
        /// Creates the type 11 packet only once. This formatter appends nothing after the header.
        /// </summary>
        public override void CreatePacket(Byte address)
        {
            if (Packet == null)
            {
                Packet = new Packet(11, MaxPacketLength);
                Packet.InitializeHeader(address);
            }
        }
    }
}

using System;

namespace ControllerTools.Common.Device
{
    public class DisconnectPacketFormatter : PacketFormatter
    {
        public const int MaxPacketLength = 10;

        /// <summary>
        /// Creates the Disconnect packet only once. This formatter appends nothing after the header.
        /// </summary>
        public override void CreatePacket(Byte address)
        {
            if (Packet == null)
            {
                Packet = new Packet(PacketType.Disconnect, MaxPacketLength);
                Packet.InitializeHeader(address);
            }
        }
    }
}

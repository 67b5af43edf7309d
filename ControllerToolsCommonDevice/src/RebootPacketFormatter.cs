using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Packet Leadon
    /// </summary>
    public class RebootPacketFormatter : PacketFormatter
    {
        public const Int32 PayloadSize = 0;
        public const Int32 MaxPacketLength = Packet.MinimumLength + 0;

        public override void CreatePacket(byte address)
        {
            // Keep the instance so that it can be resent with the same content.
            if (this.Packet == null)
            {
                this.Packet = new Packet(PacketType.RebootRequest, RebootPacketFormatter.MaxPacketLength);
                this.Packet.InitializeHeader(address);
            }
        }
    }
}

/*
 * The buffer holds exactly 10 bytes, a 6-byte header plus a 4-byte CRC, so the payload stays
 * empty.
 */
using System;

namespace ControllerTools.Common.Device
{
    public class ProgrammingDoneFormatter : PacketFormatter
    {
        public const Int32 MaximumLength = Packet.MinimumLength;

        public override void CreatePacket(byte address)
        {
            this.Packet = new Packet(PacketType.ProgramDone, MaximumLength);
            this.Packet.InitializeHeader(address);
        }
    }
}

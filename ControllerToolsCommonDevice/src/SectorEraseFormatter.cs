/*
 * Builds a SectorEraseRequest packet that carries at most 6 sector bytes, sized exactly for that
 * limit.
 */
using System;
using System.Linq;

namespace ControllerTools.Common.Device
{
    public class SectorEraseFormatter : PacketFormatter
    {
        public const Int32 MaxSectors = 6;
        /// <summary>
        /// The buffer is 6 + 4 + 6 = 16 bytes.
        /// </summary>
        public const Int32 MaximumLength = Packet.MinimumLength + MaxSectors;

        public override void CreatePacket(byte address)
        {
            this.Packet = new Packet(PacketType.SectorEraseRequest, MaximumLength);
            this.Packet.InitializeHeader(address);
        }

        public void AddData(byte[] sectors)
        {
            // Without this check, Packet.Append would drop an oversized array without any error.
            if (sectors.Length > MaxSectors)
            {
                throw new ArgumentException("Too many sectors specified");
            }

            this.Packet.Append(sectors);
            this.Packet.UpdateLength();
        }
    }
}

/*
 * Turns the first payload byte of a SectorEraseResponse packet into an EraseSectorResultCode. The
 * packet must be non-null and of that type.
 */
using System;

namespace ControllerTools.Common.Device
{
    public class SectorEraseResultParser
    {
        public const int ResultOffset = 0;
        public const int ResultSize = 1;

        public static EraseSectorResultCode GetResult(Packet packet)
        {
            ConfirmPacketType(packet);

            var payload = packet.GetPayload();
            // A C# enum cast does not check the value, so a code the enum does not define passes
            // through unchanged.
            return (EraseSectorResultCode)payload.Array[payload.Offset];
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.SectorEraseResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

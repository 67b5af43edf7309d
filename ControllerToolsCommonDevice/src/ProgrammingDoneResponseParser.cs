/*
 * Reads the one-byte result from a ProgramDoneResponse packet, after checking for null and for the
 * right type code.
 */
using System;

namespace ControllerTools.Common.Device
{
    public class ProgrammingDoneResponseParser
    {
        public const int ResultOffset = 0;
        public const int ResultSize = 1;

        public static byte GetResultCode(Packet packet)
        {
            ConfirmPacketType(packet);

            var payload = packet.GetPayload();
            // The result is the first payload byte. GetPayload assumes the packet length was
            // validated earlier.
            return payload.Array[payload.Offset];
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.ProgramDoneResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

/*
 * Reads the result code from a CAN message response packet. It first rejects a null packet or one
 * of any other type, then takes the first payload byte.
 */
using System;

namespace ControllerTools.Common.Device
{
    public static class CanMessageResponseUnpacker
    {
        public static readonly int ResultOffset = 0;

        public static CanMessageResult GetResult(Packet packet)
        {
            ConfirmPacketType(packet);

            var payload = packet.GetPayload();
            // The payload is indexed from its own offset into the underlying array.
            var value = payload.Array[payload.Offset + ResultOffset];
            // Any byte not defined in CanMessageResult falls back to ErrorFailedUnknown rather
            // than being cast as is.
            var result = CanMessageResult.ErrorFailedUnknown;

            if (Enum.IsDefined(typeof(CanMessageResult), value))
            {
                result = (CanMessageResult)value;
            }

            return result;
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }
            else if (packet.Type != PacketType.CanMessageResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

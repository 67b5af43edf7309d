/*
 * Reads a FeatureQueryResponse. Each getter first checks that the packet is non-null and of that
 * type, throwing otherwise, then reads from the payload. The offsets therefore count from the
 * start of the payload, not the header.
 */
using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Reads a FeatureQueryResponse packet: the feature ID at bytes 0-1 and the support byte at byte 2.
    /// </summary>
    public class FeatureResponseParser
    {
        #region Constants

        public const int FeatureOffset = 0;
        public const int FeatureSize = 2;

        public const int SupportOffset = 2;
        public const int SupportSize = 1;

        #endregion


        public static UInt16 GetRequestedFeature(Packet packet)
        {
            ConfirmPacketType(packet);
            var allData = packet.GetPayload();

            // BitConverter reads the two bytes in the machine's byte order, which matches how
            // FeatureQueryFormatter writes the requested feature.
            return BitConverter.ToUInt16(allData.Array, allData.Offset + FeatureOffset);
        }

        public static byte GetSupportResult(Packet packet)
        {
            ConfirmPacketType(packet);
            var allData = packet.GetPayload();

            // The byte is returned raw, and no meaning is given to it here.
            return allData.Array[allData.Offset + SupportOffset];
        }

        static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.FeatureQueryResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

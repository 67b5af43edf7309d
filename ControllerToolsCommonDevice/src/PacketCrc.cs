using System;

namespace ControllerTools.Common.Device
{
    public class PacketCrc
    {
        /// <summary>
        /// Calculates the CRC of a packet and adds it to the packet.
        /// </summary>
        /// <param name="packet">A packet to have a CRC applied to it.</param>
        public static void ApplyCrc(Packet packet)
        {
            // The CRC starts from all ones and covers every byte appended so far, header included.
            UInt32 crc = 0xffffffffu;
            var completedPortion = packet.GetCompletePortion();
            var array = completedPortion.Array;

            crc = crc32.calculate_crc32(crc, ref array, completedPortion.Offset, completedPortion.Count);
            // Appended after the computation, so the CRC itself is never part of its own input.
            packet.Append(crc);
        }
    }
}

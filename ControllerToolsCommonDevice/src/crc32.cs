using System;

namespace ControllerTools.Common.Device
{
    public class crc32
    {
        /// <summary>
        /// Running CRC-32 update (reflected polynomial 0xEDB88320) over count bytes from offset.
        /// Callers seed it with 0xFFFFFFFF and use the result as it is, with no final inversion.
        /// </summary>
        public static UInt32 calculate_crc32(UInt32 crc, ref byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }

            return crc;
        }
    }
}

/*
 * Adds bytes into an 8-bit sum that wraps, so 200 + 100 gives 44.
 */
using System;

namespace ControllerTools.Common.Device
{
    class checksum
    {
        public static Byte calculate(byte[] data_buffer, Byte offset, Byte number_of_bytes)
        {
            Byte checksum = 0;

            for (int i = 0; i < number_of_bytes; i++)
            {
                checksum += (Byte)(data_buffer[i + offset]);
            }

            return checksum;
        }
    }
}

/*
 * Holds one record's fields; data is a fixed 256-byte buffer, and dataLen starts at zero.
 */
using System;

namespace LibGIS.Net
{
    public class IntelHexStructure
    {
        public ushort address;
        public int    dataLen = 0;
        public int    type;
        public byte   checksum;
        public byte[] data = new Byte[256];
    }
}

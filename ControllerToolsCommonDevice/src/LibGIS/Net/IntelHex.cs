using System;
using System.Globalization;
using System.IO;

namespace LibGIS.Net
{
    /// <summary>
    /// Reads an Intel HEX file one record at a time. Status tells the outcome of the last Read.
    /// </summary>
    public class IntelHex
    {
        public const int DATA_REC = 0;
        public const int EOF_REC = 1;
        public const int XTND_LIN_ADDR_REC = 4;

        public const int HEX_STATUS_OK = 0;
        public const int HEX_STATUS_END_OF_INPUT = -1;
        public const int HEX_STATUS_INVALID_RECORD = -2;
        public const int HEX_STATUS_CHECKSUM = -3;
        public const int HEX_STATUS_NO_RECORD = -5;

        public int Status { get; private set; }

        /// <summary>
        /// Reads the next line: a record gives its structure, anything else null. A line that does
        /// not start with ':' holds no record; the end of the input is an error, since the EOF
        /// record should have come first.
        /// </summary>
        public IntelHexStructure Read(StreamReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
            {
                Status = HEX_STATUS_END_OF_INPUT;
                return null;
            }

            line = line.Trim();
            if (line.Length == 0 || line[0] != ':')
            {
                Status = HEX_STATUS_NO_RECORD;
                return null;
            }

            // Count, two address bytes, type, data and checksum, each two hex digits.
            int count = (line.Length - 1) / 2;
            var bytes = new byte[count];
            if (count < 5 || line.Length % 2 == 0)
            {
                Status = HEX_STATUS_INVALID_RECORD;
                return null;
            }

            byte sum = 0;
            for (int i = 0; i < count; i++)
            {
                if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    Status = HEX_STATUS_INVALID_RECORD;
                    return null;
                }
                sum += bytes[i];
            }

            if (bytes[0] != count - 5)
            {
                Status = HEX_STATUS_INVALID_RECORD;
                return null;
            }

            if (sum != 0)
            {
                Status = HEX_STATUS_CHECKSUM;
                return null;
            }

            var record = new IntelHexStructure
            {
                dataLen = bytes[0],
                address = (ushort)(bytes[1] << 8 | bytes[2]),
                type = bytes[3],
                checksum = bytes[count - 1]
            };
            Array.Copy(bytes, 4, record.data, 0, record.dataLen);
            Status = HEX_STATUS_OK;
            return record;
        }
    }
}

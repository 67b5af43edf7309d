using ControllerTools.Common.Device;
using System;
using System.Collections.Generic;
using System.Text;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A static class that facilitates the parsing of a response from a directory listing operation.
    /// <see cref="FileOperation.DirectoryListing"/>.
    /// </summary>
    [CLSCompliant(false)]
    public static class DirectoryListingParser
    {

        #region Constants

        /// <summary>
        /// Holds the offset to the file operation result code in a directory listing.
        /// </summary>
        public const int OperationResultOffset = 0;

        /// <summary>
        /// Holds the size of the result code in the packet.
        /// </summary>
        public const int OperationResultSize = 1;

        /// <summary>
        /// Holds the offset to the directory listing data in the packet.
        /// </summary>
        public const int OperationFileNameOffset = 9;

        // Holds the offset from the null of filename to the size of the file
        private const int FileInfoSizeOffset = 1;

        // Holds the offset from the null of filename to the date of the file
        private const int FileInfoDateOffset = 5;

        // Holds the offset from the null of filename to the time of the file
        private const int FileInfoTimeOffset = 7;

        // Holds the size of the non-name file information portion (null terminator, size, date, time)
        private const int FileAttributesSize = 9;

        #endregion Constants

        #region Methods

        /// <summary>
        /// Takes the response packet to a Directory Listing request from the client and retrieves the result code
        /// that was received from the response.
        /// </summary>
        /// <param name="packet">Holds the packet to be parsed.</param>
        /// <returns>Returns the result code of the file operation</returns>
        /// <exception cref="ArgumentNullException">
        /// If the <paramref name="packet">packet argument</paramref> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// If the <paramref name="packet">packet argument</paramref> does not contain a valid <see cref="Packet"/>.
        /// </exception>
        public static byte GetResultCode(Packet packet)
        {
            // Confirm the packet
            ConfirmPacketType(packet);

            // Return the result code
            IList<byte> payload = packet.GetPayload();
            // Offset 0 of the payload is the result code, so this read needs at least one byte of
            // payload; the packet type is checked first.
            return payload[OperationResultOffset];
        }

        /// <summary>
        /// Takes a Directory Listing response packet and parse the contents into a collection of
        /// <see cref="ControllerFileInformation"/> objects.
        /// </summary>
        /// <param name="packet">Holds the packet to be parsed.</param>
        /// <returns>
        /// <para>
        /// If the <paramref name="packet">packet</paramref> is null then a null collection is returned.
        /// </para>
        /// <para>
        /// Otherwise a <see cref="List<ControllerFileInformation>"/> instance is returned containing the list of 
        /// files in the directory.
        /// </para>
        /// </returns>
        public static IList<ControllerFileInformation> GetDirectoryListing(Packet packet)
        {
            // The result stays null on every early return, so callers must tell a null result (bad
            // packet, failure code or no records) apart from an empty list.
            List<ControllerFileInformation> result = null;
            // Offsets index into the payload segment's underlying array, not into the segment, so
            // they all include data.Offset.
            int offset = 0;
            int overallLength = 0;
            int nameLength = 0;
            ControllerFileInformation fileInfo = null;

            // Confirm the expected packet 
            if (packet == null ||
                (GetResultCode(packet) != (int)FileOperationResultCode.Success &&
                    (int)FileOperationResultCode.FileListingNotComplete != GetResultCode(packet)))
            {
                // A null packet returns null here rather than throwing, because the null check
                // comes before GetResultCode; any other result code also gives null.
                return null;
            }

            // Get the data from the packet
            ArraySegment<byte> data = packet.GetPayload();

            // Check to see if the packet has at least the result code, and a file record to save on some 
            // object creation
            if (data.Count <= OperationFileNameOffset)
            {
                // A payload of nine bytes or fewer has only the result code and header, so no
                // record can follow; this returns null, not an empty list.
                return null;
            }

            // Create the collection to hold the files
            result = new List<ControllerFileInformation>();

            // Represent the portion of the packet that has the directory information in it
            offset = data.Offset + OperationFileNameOffset;
            // This is an absolute end index into data.Array; for a segment at 4 with Count 40 it
            // is 44.
            overallLength = data.Offset + data.Count;

            // While we have some data in the packet we need to parse it
            while (offset < overallLength)
            {
                // Find the terminating null of the filename, if we do not find the null then the data
                // is incomplete and reamining is the fill character of the packet
                nameLength = Array.IndexOf<byte>(data.Array, (byte)0x0, offset) - offset;

                // If there is no filename information we must have reached the end of the list
                if (nameLength < 0)
                {
                    // IndexOf returns -1 when no zero byte remains, so nameLength becomes negative
                    // and parsing stops.
                    break;
                }

                // Do one last check to confirm that there is a file record in the remaining data, if not we have encountered
                // the fill bytes at the end and we are done parsing
                if (offset + nameLength + FileAttributesSize > overallLength)
                {
                    // The name plus nine bytes (terminator, four size, two date, two time) must
                    // fit before the end. For example, a 5-byte name at offset 20 needs the end to
                    // be at least 34.
                    break;
                }

                // Create the new file information
                fileInfo = new ControllerFileInformation
                {
                    Name = Encoding.ASCII.GetString(data.Array, offset, nameLength)
                };

                // Move the offset to the terminating null of the name
                offset += nameLength;

                // Find the file size
                fileInfo.Size = BitConverter.ToUInt32(data.Array, offset + FileInfoSizeOffset);

                // Find the date of the file
                fileInfo.Date = BitConverter.ToUInt16(data.Array, offset + FileInfoDateOffset);

                // Find the time of the file
                fileInfo.Time = BitConverter.ToUInt16(data.Array, offset + FileInfoTimeOffset);

                // Move to the end of the file information
                offset += FileAttributesSize;

                // Add the file to the list and continue
                result.Add(fileInfo);
            }

            // Return the list
            return result;
        }

        /// <summary>
        /// Confirms that packet to verify it is a packet that has a <see cref="Packet.Type"/>
        /// value that is expected.
        /// </summary>
        /// <param name="packet">Holds the packet to confirm.</param>
        /// <exception cref="ArgumentNullException">
        /// If the <paramref name="packet">packet argument</paramref> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// If the <paramref name="packet">packet argument</paramref> is not one of the expected packet types.
        /// </exception>
        private static void ConfirmPacketType(Packet packet)
        {
            // Check that the packet is not null
            if (null == packet)
            {
                // GetDirectoryListing never reaches this with a null packet, because it checks for
                // null first.
                throw new ArgumentNullException("packet");
            }

            // Confirm the packet is the expected type
            if (packet.Type != PacketType.FileOperationResponse)
            {
                // GetResultCode throws for any packet type other than a response, so
                // GetDirectoryListing throws here as well for a non-null command packet.
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }

        #endregion Methods
    }
}

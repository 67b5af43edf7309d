using ControllerTools.Common.Device;
using System;

namespace ControllerTools.FileOperations
{
    /// <summary>
    /// A static class that facilitates the parsing of a response from a generic operation result.
    /// </summary>
    [CLSCompliant(false)]
    public static class OperationResultParser
    {

        #region Constants

        /// <summary>
        /// Holds the offset to the file operation result code in the packet.
        /// </summary>
        public const int OperationResultOffset = 0;

        /// <summary>
        /// Holds the size of the result code in the packet.
        /// </summary>
        public const int OperationResultSize = 1;

        #endregion Constants

        #region Methods

        /// <summary>
        /// Takes the response packet to a File Operation request from the client and retrieves the result code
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
        public static byte GetResult(Packet packet)
        {
            // Confirm the packet
            ConfirmPacketType(packet);

            // We don't use the GetPayload.  This packet type has a data length (which is 0 given the
            // current firmware close format($80, 'a',0) and then there is a 127 bytes of A?  So to account
            // for this, we ignore the payload length and just get the last byte of the crc/complete portion
            // of the packet.  7 == CRC_OFFSET
            var complete = packet.GetCompletePortion();
            // The byte read is at index 6 of the complete portion, just before offset 7, and the
            // payload length is ignored.
            return complete.Array[complete.Offset + 7 - 1];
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
                // Thrown before the type is checked, so a null packet never reaches the Type
                // property.
                throw new ArgumentNullException("packet");
            }

            // Confirm the packet is the expected type
            if (packet.Type != PacketType.FileOperationResponse)
            {
                // Only response packets carry a result code, so command, data or initiate packets
                // are rejected.
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }

        #endregion Methods
    }
}

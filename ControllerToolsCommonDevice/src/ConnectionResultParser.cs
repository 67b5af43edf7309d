using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Reads the one-byte result of a ConnectResponse packet.
    /// </summary>
    public class ConnectionResultParser
    {
        #region Constants

        public const int ConnectResultOffset = 0;
        public const int ConnectResultSize = 1;

        #endregion

        /// <summary>
        /// Gets the result (error code) of a connect packet
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static byte GetResult(Packet packet)
        {
            ConfirmPacketType(packet);
            var all = packet.GetCompletePortion();
            // Offset 6 is counted from the start of the complete portion, not the payload, so
            // ConnectResultOffset 0 reads byte 6.
            return all.Array[all.Offset + 6 + ConnectResultOffset];
        }
           
        /// <summary>
        /// Confirms that the given packet is of the Connect packet type. If the packet is null or the wrong packet type
        /// then an exception is thrown.
        /// </summary>
        /// <param name="packet">The packet to confirm is of the Connect packet type.</param>
        static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.ConnectResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

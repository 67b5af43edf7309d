using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Parses a SpeedChangeResponse packet.
    /// </summary>
    public class SpeedChangeResultParser
    {
        #region Constants

        public const int ResultOffset = 0;
        public const int ResultSize = 1;
        #endregion

        /// <summary>
        /// Gets the result of a speed change packet
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static Boolean GetResult(Packet packet)
        {
            ConfirmPacketType(packet);

            var payload = packet.GetPayload();
            // Only the first payload byte counts: any nonzero value means true, zero means false.
            return BitConverter.ToBoolean(payload.Array, payload.Offset);
        }

        /// <summary>
        /// Confirms that the given packet is of the speed change result packet type. If the packet is null or the wrong packet type
        /// then an exception is thrown.
        /// </summary>
        /// <param name="packet">The packet to confirm is of the speed change result packet type.</param>
        static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.SpeedChangeResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }

    }
}

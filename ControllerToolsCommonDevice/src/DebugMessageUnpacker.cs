using System;
using System.Text;
using NLog;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Reads debug text from DebugMessage packets.
    /// </summary>
    public static class DebugMessageUnpacker
    {
        static readonly Logger Log = LogManager.GetLogger("DebugMessageUnpacker");

        /// <summary>
        /// Reads the ASCII debug message out of a packet and returns it.
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static string GetMessage(Packet packet)
        {
            // A null packet or one of another type throws here, before any bytes are read.
            ConfirmPacketType(packet);
            var payload = packet.GetPayload();

            string decodedMessage;
            try
            {
                // Trailing CR and LF are stripped so each message is returned without its own line
                // ending.
                decodedMessage = Encoding.ASCII.GetString(payload.Array, payload.Offset, payload.Count).TrimEnd('\r', '\n');
            }
            catch (DecoderFallbackException decoderException)
            {
                // On failure the raw bytes are logged as space-separated hex, e.g. "41 42 0D", and
                // an empty string is returned.
                Log.Error(decoderException, "Unable to decode the ASCII string received from the device. Data {0}", BitConverter.ToString(payload.Array, payload.Offset, payload.Count).Replace("-", " "));
                decodedMessage = string.Empty;
            }
            
            return decodedMessage;
        }

        /// <summary>
        /// Confirms that the given packet is of the DebugMessage packet type. If the packet is null or the wrong packet type
        /// then an exception is thrown.
        /// </summary>
        /// <param name="packet">The packet to confirm is of the DebugMessage packet type.</param>
        static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.DebugMessage)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

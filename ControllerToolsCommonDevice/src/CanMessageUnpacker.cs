using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Reads one CAN record from a CanMessage packet payload. The offsets mirror the 14-byte record
    /// that CanMessageFormatter writes.
    /// </summary>
    public static class CanMessageUnpacker
    {
        #region Constants

        /// <summary>
        /// Record layout: ID in bytes 0-3, flags in byte 4, length in byte 5, data from byte 6.
        /// </summary>
        public static readonly int CanMessageIdOffset = 0;
        public static readonly int CanMessageFlagsOffset = 4;
        public static readonly int CanMessageLengthOffset = 5;
        public static readonly int CanMessageDataOffset = 6;

        public static readonly int FlagsExtendedOffset = 0;
        public static readonly byte FlagsExtendedMask = 0x01;

        public static readonly int FlagsRequestOffset = 1;
        public static readonly byte FlagsRequestMask = 0x01;

        /// <summary>
        /// The bus takes the upper nibble of the flags byte, so only bus values 0-15 round-trip.
        /// </summary>
        public static readonly int FlagsCanBusOffset = 4;
        public static readonly byte FlagsCanBusMask = 0x0F;

        #endregion

        /// <summary>
        /// Gets a CAN message from a packet.
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static CanMessage GetCANMessage(Packet packet)
        {
            ConfirmPacketType(packet);
            var payload = packet.GetPayload();

            // Example: flags 0x13 gives bus 1 with both the extended ID and request bits set.
            var canMessage = new CanMessage { Bus = (CanBus)((payload.Array[payload.Offset + CanMessageFlagsOffset] >> FlagsCanBusOffset) & FlagsCanBusMask),
                                              Id = BitConverter.ToUInt32(payload.Array, payload.Offset + CanMessageIdOffset) };


            if (((payload.Array[payload.Offset + CanMessageFlagsOffset] >> FlagsExtendedOffset) & FlagsExtendedMask) == FlagsExtendedMask)
            {
                canMessage.ExtendedId = true;
            }
            else
            {
                canMessage.ExtendedId = false;
            }


            if (((payload.Array[payload.Offset + CanMessageFlagsOffset] >> FlagsRequestOffset) & FlagsRequestMask) == FlagsRequestMask)
            {
                canMessage.Request = true;
            }
            else
            {
                canMessage.Request = false;
            }


            byte length = payload.Array[payload.Offset + CanMessageLengthOffset];
            // Only the first length bytes are kept. A length over 8 makes SetData return false and
            // leaves Data empty, without an exception.
            canMessage.SetData(payload.Array, payload.Offset + CanMessageDataOffset, length);

            return canMessage;
        }

        /// <summary>
        /// Confirms that the given packet is of the Can Message packet type. If the packet is null or the wrong packet type
        /// then an exception is thrown.
        /// </summary>
        /// <param name="packet">The packet to confirm is of the Can Message packet type.</param>
        static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            // The type must match the type CanMessageFormatter creates.
            if (packet.Type != PacketType.CanMessage)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

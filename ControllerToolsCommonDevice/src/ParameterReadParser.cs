using System;
using System.Collections.Generic;

namespace ControllerTools.Common.Device
{
    public class ParameterReadParser
    {
        public const Int32 FeatureOffset = 0;
        public const Int32 FeatureSize = sizeof(UInt16);
        public const Int32 SupportOffset = 2;
        public const Int32 SupportSize = 1;

        public static UInt16 GetRequestedFeature(Packet packet)
        {
            ConfirmPacketType(packet);

            var data = packet.GetPayload();
            return BitConverter.ToUInt16(data.Array, data.Offset + FeatureOffset);

        }

        public static byte GetSupportResult(Packet packet)
        {
            ConfirmPacketType(packet);

            var data = packet.GetPayload();
            return data.Array[data.Offset + SupportOffset];
        }
        /// <summary>
        /// Returns a list of parameter results that are specified in the packet.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <param name="stoppedIndex">The index in the payload where the parameters were (or should have been) when the packet was parsed.</param>
        /// <returns>
        /// Returns a list of parameter value results from the packet or an empty list if the packet is empty or something else went wrong.
        /// </returns>
        public static IList<ParameterReadResultFragment> GetParameterResults(Packet packet, ref int stoppedIndex)
        {
            // Each entry is a two-byte id, a result code, a length byte and then that many value
            // bytes.
            List<ParameterReadResultFragment> output = new List<ParameterReadResultFragment>();
            var payload = packet.GetPayload();

            bool parsed = false;
            int index = 0;
            while (parsed == false)
            {
                int remaining = payload.Count - index;
                // The loop ends only when the entries fill the payload exactly.
                if (remaining == 0)
                {
                    parsed = true;
                }
                else
                {
                    if (remaining < 4)
                    {
                        // Either there aren't enough bytes to determine the value type or more bytes are required so stop here.
                        // Return "found" to indicate more bytes are required.
                        stoppedIndex = index;
                        break;
                    }

                    byte valueLength = payload.Array[payload.Offset + index + 3];
                    // An entry whose value runs past the payload ends parsing at the start of that
                    // entry, and nothing from it is added.
                    if (remaining < 4 + valueLength)
                    {
                        // The value extends beyond the bytes in the payload so more bytes are required; stop here.
                        stoppedIndex = index;
                        break;
                    }

                    var paramValue = new ParameterReadResultFragment();
                    UInt16 id = BitConverter.ToUInt16(payload.Array, payload.Offset + index);
                    paramValue.ParameterId = id;
                    paramValue.ResultCode = payload.Array[payload.Offset + index + 2];
                    paramValue.ValueLength = valueLength;

                    ArraySegment<byte> value = new ArraySegment<byte>(payload.Array, payload.Offset + index + 4, paramValue.ValueLength.Value);
                    paramValue.AddValue(value);

                    output.Add(paramValue);
                    // For a 2-byte value the next entry starts 6 bytes later.
                    index += (4 + paramValue.ValueLength.Value);
                }
            }

            if (parsed)
            {
                // We finished the packet successfully. Let's tell the caller that we finished up.
                stoppedIndex = payload.Count;
            }

            return output;
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.ReadParameterResult)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ControllerTools.Common.Device
{
    public class ParameterSetParser
    {
        /// <summary>
        /// Returns a list of parameter results that are specified in the packet. 
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <param name="stoppedIndex">The index in the payload where the parameters were (or should have been) when the packet was parsed.</param>
        /// <returns>Returns a list of parameter value results from the packet or an empty list if the packet is empty or something else went wrong.</returns>
        public static IList<ParameterSetResultFragment> GetParameterResults(Packet packet, ref int stoppedIndex)
        {
            // Each result entry is three bytes: a two-byte id followed by a one-byte result code.
            List<ParameterSetResultFragment> output = new List<ParameterSetResultFragment>();
            var payload = packet.GetPayload();

            bool parsed = false;
            int index = 0;
            while (parsed == false)
            {
                int remaining = payload.Count - index;
                if (remaining <= 0)
                {
                    parsed = true;
                }
                else
                {
                    // A trailing fragment shorter than one entry is not parsed; stoppedIndex marks
                    // where it begins.
                    if (remaining < 3)
                    {
                        // Either there aren't enough bytes to determine the value type or more bytes are required so stop here.
                        // Return "found" to indicate more bytes are required.
                        stoppedIndex = index;
                        break;
                    }

                    var paramValue = new ParameterSetResultFragment();
                    UInt16 id = BitConverter.ToUInt16(payload.Array, payload.Offset + index);
                    paramValue.ParameterId = id;
                    paramValue.ResultCode = payload.Array[payload.Offset + index + 2];
                    output.Add(paramValue);
                    index += 3;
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

            if (packet.Type != PacketType.SetParameterResult)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}

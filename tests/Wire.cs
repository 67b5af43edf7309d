/*
 * Test helpers frame a type, address and payload through the simulator, load those bytes into a
 * received packet, and read a packet's payload back as an array.
 */
using System.Linq;
using ControllerTools.Common.Device;

namespace ControllerTools.Tests
{
    /// <summary>Builds packets as they arrive from the wire: framed, with their CRC.</summary>
    static class Wire
    {
        public static byte[] Bytes(byte type, byte address, params byte[] payload)
        {
            return ControllerSimulator.ControllerSimulator.Frame(type, address, payload);
        }

        public static Packet Received(byte type, byte address, params byte[] payload)
        {
            var received = new ReceivedPacket();
            // Filling with fully framed bytes makes the packet hold what incoming wire data would
            // give.
            received.Packet.SetData(Bytes(type, address, payload));
            return received.Packet;
        }

        public static byte[] Payload(Packet packet)
        {
            // Linq's ToArray turns the returned payload sequence into an array that tests can
            // compare.
            return packet.GetPayload().ToArray();
        }
    }
}

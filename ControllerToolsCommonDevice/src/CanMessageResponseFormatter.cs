/*
 * Builds a CAN message response packet: a header carrying the given address, then a single result
 * byte appended to it.
 */
namespace ControllerTools.Common.Device
{
    public class CanMessageResponseFormatter : PacketFormatter
    {
        public override void CreatePacket(byte address)
        {
            Packet = new Packet(PacketType.CanMessageResponse);
            Packet.InitializeHeader(address);
        }

        public void AddResult(CanMessageResult result)
        {
            Packet.Append((byte)result);
            // Runs after the append so the length covers the new result byte.
            Packet.UpdateLength();
        }
    }
}

/*
 * Builds a ParameterExtendedReadRequest that lists parameter IDs. CreatePacket starts a fresh
 * packet on every call, and each Add appends one 2-byte ID and updates the length.
 */
using ControllerTools.Common.Parameters;

namespace ControllerTools.Common.Device
{
    public class ParameterExtendedReadFormatter : PacketFormatter
    {
        public override void CreatePacket(byte address)
        {
            Packet = new Packet(PacketType.ParameterExtendedReadRequest);
            Packet.InitializeHeader(address);
        }

        public void Add(ControllerParameter parameter)
        {
            // Both overloads write the ID as a two-byte ushort in the machine's byte order.
            var identifier = (ushort)parameter.Descriptor.Id;
            Packet.Append(System.BitConverter.GetBytes(identifier));
            Packet.UpdateLength();
        }

        public void Add(ushort parameterId)
        {
            Packet.Append(System.BitConverter.GetBytes(parameterId));
            Packet.UpdateLength();
        }
    }
}

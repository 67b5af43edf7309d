using System;
using ControllerTools.Common.Parameters;

namespace ControllerTools.Common.Device
{
    public class ParameterReadFormatter : PacketFormatter
    {
        public override void CreatePacket(byte address)
        {
            this.Packet = new Packet(PacketType.ReadParameter);
            this.Packet.InitializeHeader(address);
        }

        public void Add(ControllerParameter parameter)
        {
            // Parameter ids go on the wire as two bytes, so an id above 65535 is truncated.
            UInt16 id = (UInt16)parameter.Descriptor.Id;
            this.Packet.Append(BitConverter.GetBytes(id));
            
            // This would be done when finished but no need to update anything else.
            this.Packet.UpdateLength();
        }

        public void Add(UInt16 parameterId)
        {
            this.Packet.Append(BitConverter.GetBytes(parameterId));

            // This would be done when finished but no need to update anything else.
            this.Packet.UpdateLength();
        }
    }
}

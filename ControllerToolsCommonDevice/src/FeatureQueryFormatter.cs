using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// usage
    /// 
    /// To use this packet formatter, create a new formatter, SetData - the Feature you require on the target,
    /// and then call Build()
    /// </summary>
    public class FeatureQueryFormatter : PacketFormatter
    {
        public const int PayloadSize = 2;
        public const int MaxPacketLength = 2060;

        /// <summary>
        /// The packet is built once, so a second SetData appends another 2 bytes to the same
        /// packet.
        /// </summary>
        public override void CreatePacket(Byte address)
        {
            if (Packet == null)
            {
                Packet = new Packet(PacketType.FeatureQuery);
                Packet.InitializeHeader(address);
            }
        }

        public void SetData(UInt16 requestedFeature)
        {
            // The feature ID is sent as 2 bytes in machine byte order, e.g. 0x0102 as 02 01 on
            // little-endian hosts.
            byte[] featureBytes = BitConverter.GetBytes(requestedFeature);
            
            foreach (byte b in featureBytes)
            {
                Packet.Append(b);
            }

            Packet.UpdateLength();
        }
    }
}

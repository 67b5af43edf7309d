/*
 * Builds a Connect packet for one address: CreatePacket makes the packet, then AddData appends a
 * key of exactly 16 bytes and updates the length, so CreatePacket must run before AddData.
 */
using System;

namespace ControllerTools.Common.Device
{
    public class ConnectPacketFormatter : PacketFormatter
    {
        public const int KeySize = 16;
        public const int PayloadSize = 16;
        public const int MaxPacketLength = 26;

        public override void CreatePacket(Byte address)
        {
            // A second call keeps the existing packet and the address it was first given.
            if (Packet == null)
            {
                Packet = new Packet(PacketType.Connect, MaxPacketLength);
                Packet.InitializeHeader(address);
            }
        }

        public void AddData(byte[] keyBytes)
        {
            if (keyBytes.Length != KeySize)
            {
                throw new ArgumentException("keyBytes is not the right length");
            }

            Packet.Append(keyBytes);
            Packet.UpdateLength();
        }
    }
}

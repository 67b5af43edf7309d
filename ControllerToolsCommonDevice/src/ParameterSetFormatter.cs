/*
 * Builds SetParameter packets. Each entry is a 2-byte id, a 1-byte value length and the value
 * bytes. The payload size is rewritten after every Add, so CompletePacket can follow at any point.
 */
using System;
using ControllerTools.Common.Parameters;

namespace ControllerTools.Common.Device
{
    public class ParameterSetFormatter : PacketFormatter
    {
        public override void CreatePacket(byte address)
        {
            this.Packet = new Packet(PacketType.SetParameter);
            this.Packet.InitializeHeader(address);
        }

        public void Add(UInt16 parameterId, DateTime value)
        {
            this.Packet.Append(BitConverter.GetBytes(parameterId));

            // A date entry always has 7 value bytes.
            this.Packet.Append((byte)0x07);
            byte[] data = new byte[7];
            // The year is stored as an offset from 2000, so 2024 becomes 24. The month is stored
            // zero-based.
            data[0] = (byte)(value.Year - 2000);
            data[1] = (byte)(value.Month - 1);
            data[2] = (byte)value.Day;
            data[3] = (byte)value.Hour;
            data[4] = (byte)value.Minute;
            data[5] = (byte)value.Second;
            // .NET counts Sunday as 0, but here Monday is 0 and Sunday is 6. For example, Saturday
            // (6) becomes 5.
            if (value.DayOfWeek == DayOfWeek.Sunday)
            {
                data[6] = 6;
            }
            else
            {
                data[6] = (byte)(value.DayOfWeek - 1);
            }

            this.Packet.Append(data);
            this.Packet.UpdateLength();
        }

        public void Add(UInt16 parameterId, byte[] dataBytes)
        {
            this.Packet.Append(BitConverter.GetBytes(parameterId));

            // Check for some absurd things that may be accidentally sent and avoid the caller guessing why it didn't work.
            if (dataBytes.Length > byte.MaxValue)
                throw new InsufficientMemoryException("Not enough room in the packet to fit the parameter data.");

            // The check above keeps the length within one byte. For example, 300 bytes would
            // otherwise be sent with a length of 44.
            this.Packet.Append((byte)dataBytes.Length);
            this.Packet.Append(dataBytes);
            this.Packet.UpdateLength();
        }
        
        public void Add(ControllerParameter parameter)
        {
            this.Add((UInt16)parameter.Descriptor.Id, parameter.GetBytes());
        }
    }
}

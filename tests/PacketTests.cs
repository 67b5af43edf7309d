/*
 * Unit tests for the packet layer, needing no device. They check that a formatter frames a payload
 * between a 'C','P' header and a trailing CRC-32, that Packet.Validate accepts or rejects a header
 * and reports the full packet length, and that a CircularBuffer with a resynchronising loop
 * recovers a packet after stray bytes across the buffer's wrap point. They also check that type
 * codes map to names.
 */
using System;
using System.Linq;
using System.Text;
using ControllerTools.Common.Device;
using Xunit;

namespace ControllerTools.Tests
{
    public class PacketTests
    {
        [Fact]
        public void FormatterBuildsHeaderLengthAndCrc()
        {
            var formatter = new ParameterReadFormatter();
            formatter.CreatePacket(2);
            formatter.Add((ushort)0x1234);
            formatter.CompletePacket();

            var bytes = formatter.Packet.GetCompletePortion().ToArray();
            // The header is the two marker bytes 'C','P', the type code, the source address (2),
            // and a 16-bit payload length written low byte first (2 for one ushort). The payload
            // 0x1234 follows as 0x34, 0x12.
            Assert.Equal(new byte[] { (byte)'C', (byte)'P', PacketType.ReadParameter, 2, 2, 0, 0x34, 0x12 }, bytes.Take(8).ToArray());
            var header = bytes.Take(8).ToArray();
            // The trailing four bytes are the CRC of the eight bytes before them, seeded with
            // 0xFFFFFFFF, in BitConverter byte order.
            Assert.Equal(BitConverter.GetBytes(crc32.calculate_crc32(0xFFFFFFFF, ref header, 0, 8)), bytes.Skip(8).ToArray());
            Assert.True(formatter.Packet.IsComplete);
            Assert.Equal(0x1234, BitConverter.ToUInt16(Wire.Payload(formatter.Packet), 0));
        }

        [Fact]
        public void Crc32IsTheStandardPolynomialWithoutFinalInversion()
        {
            var check = Encoding.ASCII.GetBytes("x123456789");
            // Offset 1 and count 9 skip the leading 'x', so only the nine digits are hashed. The
            // expected value is complemented because the function applies no final inversion.
            Assert.Equal(~0xCBF43926u, crc32.calculate_crc32(0xFFFFFFFF, ref check, 1, 9));
        }

        [Fact]
        public void ValidateReadsTheHeaderAndRejectsBadOnes()
        {
            ushort length;
            Assert.True(Packet.Validate(Wire.Bytes(7, 0, new byte[100]), out length));
            // The reported length is the whole packet: a 6-byte header, 100 payload bytes and a
            // 4-byte CRC give 110.
            Assert.Equal(110, length);
            Assert.False(Packet.Validate(new byte[] { (byte)'X', (byte)'P', 7, 0, 0, 0 }, out length));
            // The marker is right but the declared payload length is 0x0801 (2049), which Validate
            // refuses.
            Assert.False(Packet.Validate(new byte[] { (byte)'C', (byte)'P', 7, 0, 0x01, 0x08 }, out length));
            // Two bytes are shorter than a header, so the header is rejected rather than read past
            // its end.
            Assert.False(Packet.Validate(new byte[] { (byte)'C', (byte)'P' }, out length));
        }

        [Fact]
        public void ReframesAPacketAfterNoiseAcrossTheBufferEnd()
        {
            // After 30 bytes are added to the 40-byte buffer and removed, the next writes start at
            // offset 30 and wrap past the end.
            var queue = new CircularBuffer(40);
            queue.AddRange(new byte[30]);
            queue.Remove(30);
            // The lone 'C' is a false start that the loop must discard one byte at a time.
            queue.AddRange(new byte[] { 0x00, (byte)'C', 0x55 });
            queue.AddRange(Wire.Bytes(PacketType.DebugMessage, 3, Encoding.ASCII.GetBytes("hi\r\n")));

            Packet found = null;
            // The loop peeks a header-sized window. If the window is not a valid header it drops
            // one byte; once it is valid it takes exactly the reported length.
            while (found == null && queue.Count >= Packet.HeaderSize)
            {
                ushort length;
                if (!Packet.Validate(queue.Peek(Packet.HeaderSize), out length))
                {
                    queue.Remove();
                    continue;
                }

                var received = new ReceivedPacket();
                received.Packet.SetData(queue.Get(length));
                found = received.Packet;
            }

            Assert.True(found.IsComplete);
            Assert.Equal(3, found.SourceAddress);
            Assert.Equal("hi", DebugMessageUnpacker.GetMessage(found));
            // An empty queue shows the noise was dropped and the packet consumed to its last CRC
            // byte.
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public void CircularBufferRefusesToReadMoreThanItHoldsOrStoreMoreThanFits()
        {
            var queue = new CircularBuffer(8);
            queue.AddRange(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2 }, queue.Peek(2));
            // A failed Get consumes nothing: the following Get(3) still returns all three bytes.
            Assert.Throws<InsufficientMemoryException>(() => queue.Get(4));
            Assert.Equal(new byte[] { 1, 2, 3 }, queue.Get(3));
            Assert.Throws<InsufficientMemoryException>(() => queue.Peek());
            // The buffer is empty again here, yet 8 bytes are refused by an 8-byte buffer.
            Assert.Throws<InsufficientMemoryException>(() => queue.AddRange(new byte[8]));
        }

        [Fact]
        public void PacketTypeNamesComeFromTheCodes()
        {
            Assert.Equal("DeviceInfoResponse", PacketType.GetPacketTypeString(7));
            Assert.Equal("CanMessageResponse", PacketType.GetPacketTypeString(40));
            // An unknown code yields an empty string rather than an exception.
            Assert.Equal(string.Empty, PacketType.GetPacketTypeString(200));
        }
    }
}

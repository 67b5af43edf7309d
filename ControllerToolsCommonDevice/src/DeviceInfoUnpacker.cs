using System;
using System.Text;


namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Reads fields from a DeviceInfoResponse payload. Payload length shows what a device sends: 40
    /// bytes for revision A, 60 adds the name, 64 adds the platform ID.
    /// </summary>
    public class DeviceInfoUnpacker
    {

        /// <summary>
        /// Layout: part number at 0-3, version at 4-7, serial at 8-39, hardware revision at 40-43,
        /// name at 44-59, platform ID at 60-63.
        /// </summary>
        public const int SoftwarePartNumberOffset = 0;
        public const int SoftwareVersionOffset = 4;
        public const int SerialNumberOffset = 8;

        public const int SerialNumberLength = 32;

        public const int HardwareRevisionOffset = 40;
        public const int HardwareRevisionLength = 4;

        public const int RevisionALength = 40;
        // the device info packet has been extended to contain string literal information
        public const int DeviceNameOffset = 44;
        public const int DeviceNameLength = 16;

        public const int RevisionBLength = 60;
        // the device info packet has been extended to contain hardware Id information
        public const int PlatformIdLength = 4;
        public const int PlatformIdOffset = 60;

        public const int RevisionCLength = 64;

        public static uint GetSoftwarePartNumber(Packet packet)
        {
            ConfirmPacketType(packet);
            var payload = packet.GetPayload();
            return BitConverter.ToUInt32(payload.Array, payload.Offset);
        }

        public static uint GetSoftwareVersion(Packet packet)
        {
            ConfirmPacketType(packet);
            var payload = packet.GetPayload();
            return BitConverter.ToUInt32(payload.Array, payload.Offset + SoftwareVersionOffset);
        }

        public static string GetSerialNumber(Packet packet)
        {
            ConfirmPacketType(packet);
            var payload = packet.GetPayload();
            // A first serial byte of 0xFF is treated as no serial number, and null is returned.
            if (payload.Array[payload.Offset + SerialNumberOffset] == 0xff)
            {
                return null;
            }
            else
            {
                // Reads at most 32 bytes, fewer when the payload is short: a 30-byte payload gives
                // 22 characters. Trailing zero bytes stay in the string as '\0'.
                string result = Encoding.ASCII.GetString(payload.Array, payload.Offset + SerialNumberOffset, System.Math.Min(payload.Count - SerialNumberOffset, SerialNumberLength));
                return result;
            }
        }


        // returns a revision if the packet was big enough to contain a hardware revision, else returns null
        public static uint? GetHardwareRevision(Packet packet)
        {
            // No packet type check is made here, so the caller must pass a device info packet.
            // Payloads under 60 bytes return null.
            if (packet.PayloadSize < RevisionBLength)
            {
                return null;
            }

            var payload = packet.GetPayload();
            if (payload.Count < HardwareRevisionLength)
            {
                byte[] testBuffer = new byte[HardwareRevisionLength];

                for (int i = 0; i < HardwareRevisionLength; i++)
                {
                    testBuffer[i] = 0x00;
                }

                Array.Copy(payload.Array, payload.Offset, testBuffer, 0, payload.Count);

                return BitConverter.ToUInt32(testBuffer, 0);
            }
            else
            {
                // Bytes 40-43 are read in machine byte order.
                return BitConverter.ToUInt32(payload.Array, payload.Offset + HardwareRevisionOffset);
            }
        }


        // returns a Platform ID if the packet was big enough to contain a PELSALIX's Platform ID, else returns null
        public static uint? GetPlatformId(Packet packet)
        {
            // check if the PELSALIX is new enough to send back the Platform ID
            if (packet.PayloadSize >= DeviceInfoUnpacker.RevisionCLength)
            {
                // Payloads of 64 bytes or more carry the platform ID at bytes 60-63. Any read
                // failure returns null instead of throwing.
                var payload = packet.GetPayload();
                try
                {
                    return (BitConverter.ToUInt32(payload.Array, payload.Offset + PlatformIdOffset));
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }


        public static byte[] GetDeviceName(Packet packet)
        {
            // The name needs a payload of at least 60 bytes. The 16 raw bytes are returned
            // undecoded, so 0x00 and 0xFF padding remain.
            if (packet.PayloadSize >= DeviceInfoUnpacker.RevisionBLength)
            {
                var payload = packet.GetPayload();
                var stringLiteral = new byte[DeviceNameLength];

                Array.Copy(payload.Array, payload.Offset + DeviceNameOffset, stringLiteral, 0, DeviceNameLength);

                return stringLiteral;
            }

            return null;
        }


        /// <summary>
        /// Confirms that the given packet is of the DeviceInfo packet type. If the packet is null or the wrong packet type
        /// then an exception is thrown.
        /// </summary>
        /// <param name="packet">The packet to confirm is of the DeviceInfo packet type.</param>
        static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.DeviceInfoResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }

    }
}

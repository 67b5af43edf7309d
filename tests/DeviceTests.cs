/*
 * Builds and parses the controller's packets: device info, reprogramming, parameter, feature,
 * speed, task-info and CAN messages, plus the name-to-address resolver. Each formatter test uses
 * the same call order: CreatePacket with the source address, then Add, AddData or SetData, then
 * CompletePacket inside Built, which also checks type, address and framing before returning only
 * the payload. Parser tests feed in packets from Wire.Received and check both the decoded values
 * and the exception raised when the packet type does not match.
 */
using System;
using System.Linq;
using System.Text;
using ControllerTools.Common.Device;
using ControllerTools.Common.Parameters;
using Xunit;

namespace ControllerTools.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Writes each field at the unpacker's offset in a buffer of RevisionCLength, leaving
        /// unused bytes zero; numbers use BitConverter byte order and strings are ASCII.
        /// </summary>
        public static byte[] DeviceInfoPayload(uint partNumber, uint version, string serial, uint revision, string name, uint platform)
        {
            var payload = new byte[DeviceInfoUnpacker.RevisionCLength];
            BitConverter.GetBytes(partNumber).CopyTo(payload, DeviceInfoUnpacker.SoftwarePartNumberOffset);
            BitConverter.GetBytes(version).CopyTo(payload, DeviceInfoUnpacker.SoftwareVersionOffset);
            Encoding.ASCII.GetBytes(serial).CopyTo(payload, DeviceInfoUnpacker.SerialNumberOffset);
            BitConverter.GetBytes(revision).CopyTo(payload, DeviceInfoUnpacker.HardwareRevisionOffset);
            Encoding.ASCII.GetBytes(name).CopyTo(payload, DeviceInfoUnpacker.DeviceNameOffset);
            BitConverter.GetBytes(platform).CopyTo(payload, DeviceInfoUnpacker.PlatformIdOffset);
            return payload;
        }

        [Fact]
        public void ControllerIdentityComesFromTheDeviceInfoResponse()
        {
            var packet = Wire.Received(PacketType.DeviceInfoResponse, 4, DeviceInfoPayload(4002, 0x010203, "SN42", 0x0305, "pump", 1));
            var controller = new PelsalixController
            {
                SlaveAddress = packet.SourceAddress,
                SoftwarePartNumber = DeviceInfoUnpacker.GetSoftwarePartNumber(packet),
                SoftwareVersion = DeviceInfoUnpacker.GetSoftwareVersion(packet),
                SerialNumber = DeviceInfoUnpacker.GetSerialNumber(packet).TrimEnd('\0'),
                HardwareRevision = DeviceInfoUnpacker.GetHardwareRevision(packet),
                DeviceName = DeviceInfoUnpacker.GetDeviceName(packet),
                PlatformId = DeviceInfoUnpacker.GetPlatformId(packet)
            };

            Assert.Equal(4, controller.SlaveAddress);
            Assert.Equal(4002u, controller.SoftwarePartNumber);
            Assert.Equal(0x010203u, controller.SoftwareVersion);
            Assert.Equal("SN42", controller.SerialNumber);
            // From revision 0x0305 the expected hardware revision is 5, and the accessory flags
            // asserted next are expected to come from the same field.
            Assert.Equal(5u, controller.HardwareRevision);
            Assert.Equal(AccessoryFlags.PowerLineCommunication | AccessoryFlags.Bluetooth, controller.AccessoryFlags);
            Assert.Equal("pump", controller.ExtractDeviceName());
            Assert.Equal((uint)HardwarePlatform.FalconController, controller.PlatformId);
        }

        [Fact]
        public void ShortOrBlankDeviceInfoLeavesOptionalFieldsOut()
        {
            // A payload only RevisionALength long lacks the later fields, so their getters return
            // null.
            var shortPacket = Wire.Received(PacketType.DeviceInfoResponse, 0, new byte[DeviceInfoUnpacker.RevisionALength]);
            Assert.Null(DeviceInfoUnpacker.GetHardwareRevision(shortPacket));
            Assert.Null(DeviceInfoUnpacker.GetDeviceName(shortPacket));
            Assert.Null(DeviceInfoUnpacker.GetPlatformId(shortPacket));

            // With every byte set to 0xFF, the serial number reads as null and the device name
            // extracts to an empty string.
            var blank = Enumerable.Repeat((byte)0xFF, DeviceInfoUnpacker.RevisionBLength).ToArray();
            var blankPacket = Wire.Received(PacketType.DeviceInfoResponse, 0, blank);
            Assert.Null(DeviceInfoUnpacker.GetSerialNumber(blankPacket));
            Assert.Equal(string.Empty, new PelsalixController { DeviceName = DeviceInfoUnpacker.GetDeviceName(blankPacket) }.ExtractDeviceName());

            // Getters check the packet type first, so a DebugMessage packet throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => DeviceInfoUnpacker.GetSoftwareVersion(Wire.Received(PacketType.DebugMessage, 0, new byte[8])));
        }

        /// <summary>
        /// Finishes the formatter, checks type, source address (5 by default) and that the complete
        /// portion passes Packet.Validate, then returns only the payload for byte comparisons.
        /// </summary>
        static byte[] Built(PacketFormatter formatter, byte expectedType, byte address = 5)
        {
            formatter.CompletePacket();
            Assert.Equal(expectedType, formatter.Packet.Type);
            Assert.Equal(address, formatter.Packet.SourceAddress);
            ushort length;
            Assert.True(Packet.Validate(formatter.Packet.GetCompletePortion().ToArray(), out length));
            return Wire.Payload(formatter.Packet);
        }

        [Fact]
        public void ReprogrammingRequestsAndResponses()
        {
            var connect = new ConnectPacketFormatter();
            connect.CreatePacket(5);
            connect.AddData(DeviceConstants.ConnectKey);
            Assert.Equal(DeviceConstants.ConnectKey, Built(connect, PacketType.Connect));
            // The connect key must be given whole; a 3-byte key throws.
            Assert.Throws<ArgumentException>(() => connect.AddData(new byte[3]));

            var reboot = new RebootPacketFormatter();
            reboot.CreatePacket(5);
            // Reboot, programming-done and disconnect requests carry no payload.
            Assert.Empty(Built(reboot, PacketType.RebootRequest));

            var erase = new SectorEraseFormatter();
            erase.CreatePacket(5);
            erase.AddData(new[] { DeviceConstants.ApplicationSector1, DeviceConstants.ApplicationSector2 });
            // The two application sector constants go out as one byte each, 4 and 5; seven sectors
            // in one request are refused with ArgumentException.
            Assert.Equal(new byte[] { 4, 5 }, Built(erase, PacketType.SectorEraseRequest));
            Assert.Throws<ArgumentException>(() => erase.AddData(new byte[7]));

            var data = new ProgrammingDataFormatter();
            data.CreatePacket(5);
            data.AddData(new byte[] { 9, 8, 7 });
            // Programming data is copied into the payload unchanged.
            Assert.Equal(new byte[] { 9, 8, 7 }, Built(data, PacketType.ProgramDataRequest));

            var done = new ProgrammingDoneFormatter();
            done.CreatePacket(5);
            Assert.Empty(Built(done, PacketType.ProgramDone));

            var disconnect = new DisconnectPacketFormatter();
            disconnect.CreatePacket(5);
            Assert.Empty(Built(disconnect, PacketType.Disconnect));

            // A connect response with payload byte 1 decodes as KeyValidationFailed, and a
            // sector-erase response with byte 1 decodes as Failed; the programming parsers return
            // the byte unchanged.
            Assert.Equal((byte)ConnectResultCode.KeyValidationFailed, ConnectionResultParser.GetResult(Wire.Received(PacketType.ConnectResponse, 5, 1)));
            Assert.Equal(EraseSectorResultCode.Failed, SectorEraseResultParser.GetResult(Wire.Received(PacketType.SectorEraseResponse, 5, 1)));
            Assert.Equal(0, ProgrammingDataResponseParser.GetResultCode(Wire.Received(PacketType.ProgramDataResponse, 5, 0)));
            Assert.Equal(2, ProgrammingDoneResponseParser.GetResultCode(Wire.Received(PacketType.ProgramDoneResponse, 5, 2)));
            // The ProgramDone parser given a ProgramDataResponse throws even though its payload is
            // well formed, and a null packet throws ArgumentNullException.
            Assert.Throws<ArgumentException>(() => ProgrammingDoneResponseParser.GetResultCode(Wire.Received(PacketType.ProgramDataResponse, 5, 2)));
            Assert.Throws<ArgumentNullException>(() => ConnectionResultParser.GetResult(null));
        }

        [Fact]
        public void ParameterRequestsAndResponses()
        {
            // Id 0x0102 with the 16-bit value 0xBEEF; the parameter formatters below write both
            // low byte first.
            var parameter = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 0x0102, "P").CreateStoreInstance();
            parameter.Value = (ushort)0xBEEF;

            var read = new ParameterReadFormatter();
            read.CreatePacket(5);
            read.Add(parameter);
            // A read request lists only ids, so 0x0102 becomes 2, 1.
            Assert.Equal(new byte[] { 2, 1 }, Built(read, PacketType.ReadParameter));

            var extended = new ParameterExtendedReadFormatter();
            extended.CreatePacket(5);
            extended.Add((ushort)7);
            // Extended reads take a bare ushort id, so 7 becomes 7, 0.
            Assert.Equal(new byte[] { 7, 0 }, Built(extended, PacketType.ParameterExtendedReadRequest));

            var set = new ParameterSetFormatter();
            set.CreatePacket(5);
            set.Add(parameter);
            set.Add(DeviceConstants.DateTimeParameterId, new DateTime(2024, 3, 10, 13, 5, 30));
            var payload = Built(set, PacketType.SetParameter);
            // Each set entry is the id, one length byte, then the value: 2, 1, then length 2, then
            // EF BE.
            Assert.Equal(new byte[] { 2, 1, 2, 0xEF, 0xBE }, payload.Take(5).ToArray());
            // The date-time entry uses id 0xEC77 and length 7; its bytes are year minus 2000 (24),
            // month 2 for March, day 10, hour, minute, second and a last byte of 6 for this date.
            Assert.Equal(new byte[] { 0x77, 0xEC, 7, 24, 2, 10, 13, 5, 30, 6 }, payload.Skip(5).ToArray());
            // A 256-byte value does not fit in the packet and throws InsufficientMemoryException.
            Assert.Throws<InsufficientMemoryException>(() => set.Add(1, new byte[256]));

            // The payload holds a full entry for 0x0102 (id, result 0, length 2, value), then id 3
            // with result 3, then two more bytes.
            var results = Wire.Received(PacketType.ReadParameterResult, 5, 2, 1, 0, 2, 0xEF, 0xBE, 3, 0, 3, 4, 1);
            int stopped = 0;
            // stopped is set by reference to where parsing ended; here that is 6, the first byte
            // after the only fragment returned.
            var fragments = ParameterReadParser.GetParameterResults(results, ref stopped);
            Assert.Equal((ushort?)0x0102, fragments.Single().ParameterId);
            Assert.Equal(new byte[] { 0xEF, 0xBE }, fragments.Single().Value);
            Assert.Equal(6, stopped);
            // Read as a support reply, the same packet gives the first id and the result byte that
            // follows it.
            Assert.Equal(0x0102, ParameterReadParser.GetRequestedFeature(results));
            Assert.Equal(0, ParameterReadParser.GetSupportResult(results));
            // A controller with no revision set reports that none is available.
            Assert.False(new PelsalixController().IsHardwareRevisionAvailable());

            // Set results are three bytes each, the id and a result code; the lone trailing 9 is
            // too short to be an entry, so parsing ends at offset 6 with the codes 0 and
            // OutOfRange (3).
            var setResults = Wire.Received(PacketType.SetParameterResult, 5, 2, 1, 0, 3, 0, (byte)ParameterResultCode.OutOfRange, 9);
            var setFragments = ParameterSetParser.GetParameterResults(setResults, ref stopped);
            Assert.Equal(new byte?[] { 0, 3 }, setFragments.Select(f => f.ResultCode).ToArray());
            Assert.Equal(6, stopped);
        }

        [Fact]
        public void FeatureSpeedTaskAndCanMessages()
        {
            var feature = new FeatureQueryFormatter();
            feature.CreatePacket(5);
            // The feature id goes out low byte first, so 0x0203 becomes 3, 2; the response echoes
            // the id and adds a result byte.
            feature.SetData(0x0203);
            Assert.Equal(new byte[] { 3, 2 }, Built(feature, PacketType.FeatureQuery));
            var featureResponse = Wire.Received(PacketType.FeatureQueryResponse, 5, 3, 2, (byte)FeatureQueryResultCode.Supported);
            Assert.Equal(0x0203, FeatureResponseParser.GetRequestedFeature(featureResponse));
            Assert.Equal((byte)FeatureQueryResultCode.Supported, FeatureResponseParser.GetSupportResult(featureResponse));
            // Passing the request packet to the response parser throws.
            Assert.Throws<ArgumentException>(() => FeatureResponseParser.GetRequestedFeature(Wire.Received(PacketType.FeatureQuery, 5, 3, 2)));

            var speed = new SpeedChangeFormatter();
            speed.CreatePacket(5);
            // The baud rate is sent as four bytes, and a response byte of 1 reads as true.
            speed.AddData(115200);
            Assert.Equal(BitConverter.GetBytes(115200u), Built(speed, PacketType.SpeedChangeRequest));
            Assert.True(SpeedChangeResultParser.GetResult(Wire.Received(PacketType.SpeedChangeResponse, 5, 1)));

            var taskRequest = new TaskInfoRequestFormatter();
            taskRequest.CreatePacket(5);
            Assert.Empty(Built(taskRequest, PacketType.TaskInfoRequest));
            // One task report: byte 0 set to 1, the value 100 at offset 1, a 32-byte record from
            // offset 5 with the handle at 5, state at 17, priority at 21, 25 at 29 and a short 10
            // at 33, then a five-byte name at 37.
            var report = new byte[1 + 4 + 32 + 5];
            report[0] = 1;
            BitConverter.GetBytes(100u).CopyTo(report, 1);
            BitConverter.GetBytes(0xABu).CopyTo(report, 5);
            BitConverter.GetBytes(37).CopyTo(report, 9);
            report[5 + 12] = (byte)TaskInfoState.Blocked;
            report[5 + 16] = (byte)TaskInfoPriority.High;
            BitConverter.GetBytes(25u).CopyTo(report, 5 + 24);
            BitConverter.GetBytes((short)10).CopyTo(report, 5 + 28);
            Encoding.ASCII.GetBytes("idle").CopyTo(report, 37);
            var task = TaskInfoResponseUnpacker.GetTaskInfoList(Wire.Received(PacketType.TaskInfoResponse, 5, report)).Single();
            Assert.Equal("idle", task.Name);
            Assert.Equal(0xABu, task.Handle);
            Assert.Equal(TaskInfoState.Blocked, task.State);
            Assert.Equal(TaskInfoPriority.High, task.Priority);
            // CpuUsage is expected as 25 / 100 = 0.25, and MinimumStackFree as 40 from the raw 10.
            Assert.Equal(0.25, task.CpuUsage);
            Assert.Equal(40, task.MinimumStackFree);
            // With byte 0 changed to 2, the unpacker returns no tasks at all.
            report[0] = 2;
            Assert.Empty(TaskInfoResponseUnpacker.GetTaskInfoList(Wire.Received(PacketType.TaskInfoResponse, 5, report)));

            var message = new CanMessage { Bus = CanBus.Can3, Id = 0x18FEF100, ExtendedId = true };
            message.SetData(new byte[] { 1, 2, 3 });
            // SetData refuses more than eight bytes and returns false, so the three bytes set
            // before stay in the message.
            Assert.False(message.SetData(new byte[9]));
            var can = new CanMessageFormatter();
            can.CreatePacket(5);
            can.AddCanMessage(message);
            var canPayload = Built(can, PacketType.CanMessage);
            // The encoded message is 14 bytes, and unpacking restores the bus, the id, the
            // extended flag, a clear request flag and the three data bytes.
            Assert.Equal(14, canPayload.Length);
            var decoded = CanMessageUnpacker.GetCANMessage(Wire.Received(PacketType.CanMessage, 5, canPayload));
            Assert.Equal(CanBus.Can3, decoded.Bus);
            Assert.Equal(0x18FEF100u, decoded.Id);
            Assert.True(decoded.ExtendedId);
            Assert.False(decoded.Request);
            Assert.Equal(new byte[] { 1, 2, 3 }, decoded.Data);

            var canResponse = new CanMessageResponseFormatter();
            canResponse.CreatePacket(5);
            canResponse.AddResult(CanMessageResult.ErrorNotSupported);
            // ErrorNotSupported encodes as 1, and the code 0x7F, which the unpacker does not know,
            // maps to ErrorFailedUnknown.
            Assert.Equal(new byte[] { 1 }, Built(canResponse, PacketType.CanMessageResponse));
            Assert.Equal(CanMessageResult.ErrorNotSupported, CanMessageResponseUnpacker.GetResult(canResponse.Packet));
            Assert.Equal(CanMessageResult.ErrorFailedUnknown, CanMessageResponseUnpacker.GetResult(Wire.Received(PacketType.CanMessageResponse, 5, 0x7F)));

            // The trailing CR LF is stripped from the debug text.
            Assert.Equal("boot ok", DebugMessageUnpacker.GetMessage(Wire.Received(PacketType.DebugMessage, 0, Encoding.ASCII.GetBytes("boot ok\r\n"))));
        }

        [Fact]
        public void DeviceNamesResolveToBusAddresses()
        {
            // Names match regardless of case, and a name resolves only after Update gives it an
            // address.
            var devices = new DeviceResolutionService();
            devices.Add("Pump");
            devices.Add("Valve");
            byte address;
            Assert.False(devices.Resolve("pump", out address));
            devices.Update("Pump", 4);
            Assert.True(devices.Resolve("PUMP", out address));
            Assert.Equal(4, address);
            Assert.Equal(new[] { "Valve" }, devices.GetUnresolvedDevices());

            // ClearMappings drops the addresses but keeps the registrations, so both names are
            // unresolved again.
            devices.ClearMappings();
            Assert.True(devices.IsRegisteredDevice("Pump"));
            Assert.False(devices.Resolve("Pump", out address));
            Assert.Equal(2, devices.GetUnresolvedDevices().Count);
        }
    }
}

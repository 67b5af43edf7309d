// Stand-in for the controller (a device that cannot be had here): a plain controller that speaks
// the CP packet protocol on a loopback TCP port, with one sub-device behind it. It keeps parameter
// values, a program image and files in a folder it is given; it is not the controller's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ControllerTools.Common.Device;

namespace ControllerSimulator
{
    public class ControllerSimulator
    {
        public const byte SubDeviceAddress = 4;
        public const int MaxFileData = 1700;

        private readonly object _lock = new object();
        private readonly string _folder;
        private readonly List<Socket> _clients = new List<Socket>();
        private readonly Dictionary<byte, Dictionary<ushort, byte[]>> _parameters = new Dictionary<byte, Dictionary<ushort, byte[]>>
        {
            { DeviceConstants.MasterNodeAddress, new Dictionary<ushort, byte[]> { { 1, BitConverter.GetBytes((ushort)1234) }, { 2, new byte[] { 1 } } } },
            { SubDeviceAddress, new Dictionary<ushort, byte[]> { { 1, BitConverter.GetBytes((ushort)77) } } }
        };
        private readonly Dictionary<uint, byte> _image = new Dictionary<uint, byte>();
        private TcpListener _listener;
        private FileStream _openFile;

        private readonly byte? _j1939Address;

        /// <summary>
        /// With a J1939 address the controller is an ECU on that address: it answers packets
        /// addressed to 0 or to that address as itself, and has no sub-device behind it.
        /// </summary>
        public ControllerSimulator(string folder, byte? j1939Address = null)
        {
            _folder = folder;
            _j1939Address = j1939Address;
        }

        public int Port { get; private set; }

        /// <summary>The text line written on the wire when a client connects, as a controller's console does.</summary>
        public const string Greeting = "boot INFO: Controller stand-in ready";

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        /// <summary>The bytes programmed at an address, 0xFF where nothing was written.</summary>
        public byte[] ReadImage(uint address, int length)
        {
            lock (_lock)
            {
                return Enumerable.Range(0, length).Select(i => _image.TryGetValue(address + (uint)i, out var b) ? b : (byte)0xFF).ToArray();
            }
        }

        public byte[] GetParameter(byte address, ushort id)
        {
            lock (_lock)
            {
                return _parameters[address].TryGetValue(id, out var value) ? value : null;
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptSocket();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(Socket client)
        {
            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                client.Send(Encoding.ASCII.GetBytes(Greeting + "\n"));

                int read;
                while ((read = client.Receive(buffer)) > 0)
                {
                    pending.AddRange(buffer.Take(read));
                    byte[] packet;
                    while ((packet = NextPacket(pending)) != null)
                    {
                        foreach (var reply in Handle(packet))
                        {
                            client.Send(reply);
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Takes the next whole packet with a good CRC from the front of the stream, dropping bytes
        /// that do not start one (such as the lock key sent ahead of a packet).
        /// </summary>
        public static byte[] NextPacket(List<byte> pending)
        {
            while (pending.Count >= Packet.HeaderSize)
            {
                ushort length;
                if (!Packet.Validate(pending.Take(Packet.HeaderSize).ToArray(), out length))
                {
                    pending.RemoveAt(0);
                    continue;
                }

                if (pending.Count < length)
                {
                    return null;
                }

                var packet = pending.Take(length).ToArray();
                var crc = crc32.calculate_crc32(0xFFFFFFFF, ref packet, 0, length - Packet.CrcLength);
                if (crc != BitConverter.ToUInt32(packet, length - Packet.CrcLength))
                {
                    pending.RemoveAt(0);
                    continue;
                }

                pending.RemoveRange(0, length);
                return packet;
            }

            return null;
        }

        public static byte[] Frame(byte type, byte address, byte[] payload)
        {
            var packet = new Packet(type);
            packet.InitializeHeader(address);
            packet.Append(payload);
            packet.UpdateLength();
            PacketCrc.ApplyCrc(packet);
            return packet.GetCompletePortion().ToArray();
        }

        private static byte[] DeviceInfo(uint partNumber, string serial, string name)
        {
            var payload = new byte[DeviceInfoUnpacker.RevisionCLength];
            BitConverter.GetBytes(partNumber).CopyTo(payload, DeviceInfoUnpacker.SoftwarePartNumberOffset);
            BitConverter.GetBytes(0x00010203u).CopyTo(payload, DeviceInfoUnpacker.SoftwareVersionOffset);
            Encoding.ASCII.GetBytes(serial).CopyTo(payload, DeviceInfoUnpacker.SerialNumberOffset);
            BitConverter.GetBytes(0x0305u).CopyTo(payload, DeviceInfoUnpacker.HardwareRevisionOffset);
            Encoding.ASCII.GetBytes(name).CopyTo(payload, DeviceInfoUnpacker.DeviceNameOffset);
            BitConverter.GetBytes((uint)HardwarePlatform.FalconController).CopyTo(payload, DeviceInfoUnpacker.PlatformIdOffset);
            return payload;
        }

        /// <summary>The replies to one request, each framed.</summary>
        public IEnumerable<byte[]> Handle(byte[] request)
        {
            byte type = request[Packet.PacketTypeOffset];
            byte address = request[Packet.SlaveAddressOffset];
            var payload = request.Skip(Packet.PayloadOffset).Take(request.Length - Packet.MinimumLength).ToArray();
            byte device = address == _j1939Address ? DeviceConstants.MasterNodeAddress : address;
            if (!_parameters.ContainsKey(device) || (_j1939Address.HasValue && device == SubDeviceAddress))
            {
                return new byte[0][];
            }

            lock (_lock)
            {
                var replies = Replies(type, address, device, payload).ToList();
                return replies.Select(r => Frame(r.Item1, r.Item2, r.Item3)).ToList();
            }
        }

        private IEnumerable<Tuple<byte, byte, byte[]>> Replies(byte type, byte address, byte device, byte[] payload)
        {
            switch (type)
            {
                case PacketType.DeviceInfoRequest:
                    if (device == DeviceConstants.MasterNodeAddress)
                    {
                        yield return Tuple.Create(PacketType.DeviceInfoResponse, address, DeviceInfo(4002, "SIM-0001", "controller"));
                    }
                    if (!_j1939Address.HasValue)
                    {
                        yield return Tuple.Create(PacketType.DeviceInfoResponse, SubDeviceAddress, DeviceInfo(1002, "SIM-0004", "pump"));
                    }
                    break;
                case PacketType.ReadParameter:
                    yield return Tuple.Create(PacketType.ReadParameterResult, address, ReadParameters(device, payload));
                    break;
                case PacketType.ParameterExtendedReadRequest:
                    yield return Tuple.Create(PacketType.ParameterExtendedReadResponse, address, ReadParameters(device, payload, true));
                    break;
                case PacketType.SetParameter:
                    yield return Tuple.Create(PacketType.SetParameterResult, address, SetParameters(device, payload));
                    break;
                case PacketType.Connect:
                    var accepted = payload.SequenceEqual(DeviceConstants.ConnectKey);
                    yield return Tuple.Create(PacketType.ConnectResponse, address, new[] { (byte)(accepted ? ConnectResultCode.Success : ConnectResultCode.KeyValidationFailed) });
                    break;
                case PacketType.RebootRequest:
                    Thread.Sleep(100);
                    yield return Tuple.Create(PacketType.ConnectResponse, address, new[] { (byte)ConnectResultCode.Success });
                    break;
                case PacketType.SectorEraseRequest:
                    _image.Clear();
                    yield return Tuple.Create(PacketType.SectorEraseResponse, address, new[] { (byte)EraseSectorResultCode.Success });
                    break;
                case PacketType.ProgramDataRequest:
                    var start = BitConverter.ToUInt32(payload, 0);
                    for (int i = 4; i < payload.Length; i++)
                    {
                        _image[start + (uint)(i - 4)] = payload[i];
                    }
                    yield return Tuple.Create(PacketType.ProgramDataResponse, address, new[] { (byte)ProgramDataResultCode.Success });
                    break;
                case PacketType.ProgramDone:
                    yield return Tuple.Create(PacketType.ProgramDoneResponse, address, new[] { (byte)ProgramDoneResultCode.Success });
                    break;
                case PacketType.FileOperation:
                    yield return Tuple.Create(PacketType.FileOperationResponse, address, FileOperation(payload));
                    break;
                case PacketType.FileRead:
                    yield return Tuple.Create(PacketType.FileReadResponse, address, ReadFile());
                    break;
                case PacketType.FileWrite:
                    yield return Tuple.Create(PacketType.FileWriteResponse, address, WriteFile(payload.Skip(5).ToArray()));
                    break;
                case PacketType.FeatureQuery:
                    yield return Tuple.Create(PacketType.FeatureQueryResponse, address, payload.Take(2).Concat(new[] { (byte)FeatureQueryResultCode.Supported }).ToArray());
                    break;
                case PacketType.SpeedChangeRequest:
                    yield return Tuple.Create(PacketType.SpeedChangeResponse, address, new byte[] { 1 });
                    break;
                case PacketType.TaskInfoRequest:
                    yield return Tuple.Create(PacketType.TaskInfoResponse, address, TaskReport());
                    break;
                case PacketType.CanMessage:
                    yield return Tuple.Create(PacketType.CanMessageResponse, address, new[] { (byte)CanMessageResult.Success });
                    break;
            }
        }

        private byte[] ReadParameters(byte address, byte[] payload, bool extended = false)
        {
            var reply = new List<byte>();
            for (int i = 0; i + 1 < payload.Length; i += 2)
            {
                var id = BitConverter.ToUInt16(payload, i);
                byte[] value;
                var found = _parameters[address].TryGetValue(id, out value);
                value = value ?? new byte[0];
                reply.AddRange(BitConverter.GetBytes(id));
                reply.Add((byte)(found ? ParameterResultCode.Okay : ParameterResultCode.InvalidParameter));
                reply.AddRange(extended ? BitConverter.GetBytes((ushort)value.Length) : new[] { (byte)value.Length });
                reply.AddRange(value);
            }
            return reply.ToArray();
        }

        private byte[] SetParameters(byte address, byte[] payload)
        {
            var reply = new List<byte>();
            for (int i = 0; i + 2 < payload.Length; i += 3 + payload[i + 2])
            {
                var id = BitConverter.ToUInt16(payload, i);
                _parameters[address][id] = payload.Skip(i + 3).Take(payload[i + 2]).ToArray();
                reply.AddRange(BitConverter.GetBytes(id));
                reply.Add((byte)ParameterResultCode.Okay);
            }
            return reply.ToArray();
        }

        private byte[] FileOperation(byte[] payload)
        {
            string name = payload.Length > 9 ? Encoding.ASCII.GetString(payload, 9, Array.IndexOf(payload, (byte)0, 9) - 9) : null;
            string path = name == null ? null : Path.Combine(_folder, Path.GetFileName(name));
            switch (payload[0])
            {
                case 0:
                    var listing = new List<byte> { 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                    foreach (var file in new DirectoryInfo(_folder).GetFiles())
                    {
                        listing.AddRange(Encoding.ASCII.GetBytes(file.Name));
                        listing.Add(0);
                        listing.AddRange(BitConverter.GetBytes((uint)file.Length));
                        listing.AddRange(BitConverter.GetBytes((ushort)((file.LastWriteTime.Year - 1980) << 9 | file.LastWriteTime.Month << 5 | file.LastWriteTime.Day)));
                        listing.AddRange(BitConverter.GetBytes((ushort)(file.LastWriteTime.Hour << 11 | file.LastWriteTime.Minute << 5 | file.LastWriteTime.Second / 2)));
                    }
                    return listing.ToArray();
                case 1:
                    if (!File.Exists(path))
                    {
                        return new byte[] { 3 };
                    }
                    _openFile = File.OpenRead(path);
                    return new byte[] { 0 };
                case 2:
                    _openFile = File.Create(path);
                    return new byte[] { 0 };
                case 3:
                    _openFile?.Close();
                    _openFile = null;
                    return new byte[] { 0 };
                case 4:
                    if (!File.Exists(path))
                    {
                        return new byte[] { 3 };
                    }
                    File.Delete(path);
                    return new byte[] { 0 };
                default:
                    return new byte[] { 6 };
            }
        }

        private byte[] ReadFile()
        {
            if (_openFile == null || !_openFile.CanRead)
            {
                return new byte[] { 4 };
            }
            var data = new byte[MaxFileData];
            int read = _openFile.Read(data, 0, data.Length);
            return new byte[] { 0 }.Concat(data.Take(read)).ToArray();
        }

        private byte[] WriteFile(byte[] data)
        {
            if (_openFile == null || !_openFile.CanWrite)
            {
                return new byte[] { 4 };
            }
            _openFile.Write(data, 0, data.Length);
            return new byte[] { 0 };
        }

        private static byte[] TaskReport()
        {
            var report = new byte[1 + 4 + 32 + 5];
            report[0] = 1;
            BitConverter.GetBytes(100u).CopyTo(report, 1);
            BitConverter.GetBytes(1u).CopyTo(report, 5);
            BitConverter.GetBytes(37).CopyTo(report, 9);
            BitConverter.GetBytes(50u).CopyTo(report, 5 + 24);
            Encoding.ASCII.GetBytes("main").CopyTo(report, 37);
            return report;
        }
    }
}

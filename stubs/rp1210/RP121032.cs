// Stand-in for the rp1210 wrapper of a vendor's RP1210 DLL (not served by any registry here): only
// the members the J1939 transport calls. Its drivers come from the RP1210_DRIVERS setting; each
// names the ECUs on its bus and the controller stand-in behind each ECU, reached over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace rp1210
{
    public enum RP1210_Returns
    {
        NO_ERRORS = 0,
        ERR_CLIENT_DISCONNECTED = 151,
        ERR_HARDWARE_NOT_RESPONDING = 188
    }

    public enum RP1210_Commands
    {
        RP1210_Set_All_Filters_States_to_Discard = 3,
        RP1210_Set_Message_Filtering_For_J1939 = 4,
        RP1210_Protect_J1939_Address = 19
    }

    public class J1939Message
    {
        public uint PGN;
        public byte Priority;
        public short SourceAddress;
        public short DestinationAddress;
        public ushort dataLength;
        public byte[] data;
    }

    public class DriverInformation
    {
        public int TimestampWeight;
    }

    public class RP121032 : IDisposable
    {
        /// <summary>
        /// Names the drivers and their ECUs: "driver=host:port,source address,manufacturer code"
        /// entries separated by ';', one an ECU; entries with the same driver name share its bus.
        /// The host and port are those of the controller stand-in behind that ECU.
        /// </summary>
        public const string DriversVariable = "RP1210_DRIVERS";

        private const uint RequestPgn = 0xEA00;
        private const uint AddressClaimPgn = 0xEE00;
        private const uint ProprietaryPgn = 0xEF00;
        private const byte GlobalAddress = 0xFF;

        private class Ecu
        {
            public string Host;
            public int Port;
            public byte SourceAddress;
            public uint ManufacturerCode;
            public Socket Controller;
        }

        private readonly List<Ecu> _ecus;
        private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();
        private bool _connected;

        public RP121032(string driverName)
        {
            _ecus = Drivers().Where(d => d.Item1 == driverName).Select(d => d.Item2).ToList();
            DriverInfo = new DriverInformation { TimestampWeight = 1000 };
        }

        public DriverInformation DriverInfo { get; private set; }

        private static IEnumerable<Tuple<string, Ecu>> Drivers()
        {
            var setting = Environment.GetEnvironmentVariable(DriversVariable) ?? string.Empty;
            foreach (var entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var driver = entry.Split('=');
                var fields = driver[1].Split(',');
                var address = fields[0].Split(':');
                yield return Tuple.Create(driver[0].Trim(), new Ecu
                {
                    Host = address[0].Trim(),
                    Port = int.Parse(address[1]),
                    SourceAddress = (byte)Number(fields[1]),
                    ManufacturerCode = Number(fields[2])
                });
            }
        }

        private static uint Number(string text)
        {
            text = text.Trim();
            return text.StartsWith("0x") ? Convert.ToUInt32(text.Substring(2), 16) : uint.Parse(text);
        }

        public static List<string> ScanForDrivers()
        {
            return Drivers().Select(d => d.Item1).Distinct().ToList();
        }

        /// <summary>Returns null on success, or the error text.</summary>
        public string RP1210_ClientConnect(short deviceId, StringBuilder protocol, int txBufferSize, int rcvBufferSize, short isAppPacketizingIncomingMsgs)
        {
            if (_ecus.Count == 0)
            {
                return "ERR_INVALID_DEVICE";
            }
            if (protocol.ToString() != "J1939")
            {
                return "ERR_INVALID_PROTOCOL";
            }
            _connected = true;
            return null;
        }

        public string RP1210_SendCommand(RP1210_Commands command, StringBuilder data, short length)
        {
            // Every command, including filters and address protection, is accepted and ignored. A
            // real driver applies it to the bus.
            return _connected ? null : "ERR_CLIENT_DISCONNECTED";
        }

        /// <summary>Takes a message in the send layout that <see cref="EncodeJ1939Message"/> builds.</summary>
        public RP1210_Returns RP1210_SendMessage(byte[] message, short length, short notifyStatusOnTx, short blockOnSend)
        {
            if (!_connected)
            {
                return RP1210_Returns.ERR_CLIENT_DISCONNECTED;
            }

            uint pgn = (uint)(message[0] | message[1] << 8 | message[2] << 16);
            byte destination = message[5];
            var data = message.Skip(6).Take(length - 6).ToArray();
            // Only address-claim requests and proprietary messages whose first data byte is 0 get
            // an answer. Any other message is dropped and still reports NO_ERRORS, where a real
            // driver would put it on the bus.
            foreach (var ecu in _ecus.Where(e => destination == GlobalAddress || destination == e.SourceAddress))
            {
                if (pgn == RequestPgn && data.Length >= 3 && (data[0] | data[1] << 8 | data[2] << 16) == AddressClaimPgn)
                {
                    // Only the manufacturer code and, as the identity number, the source address
                    // are set. A real ECU fills every NAME field.
                    ulong name = (ulong)ecu.ManufacturerCode << 21 | ecu.SourceAddress;
                    Receive(AddressClaimPgn, ecu.SourceAddress, GlobalAddress, BitConverter.GetBytes(name));
                }
                else if (pgn == ProprietaryPgn && data.Length > 1 && data[0] == 0)
                {
                    if (!CarryToController(ecu, data.Skip(1).ToArray()))
                    {
                        return RP1210_Returns.ERR_HARDWARE_NOT_RESPONDING;
                    }
                }
            }
            return RP1210_Returns.NO_ERRORS;
        }

        /// <summary>The next message in the read layout, or null when none arrives within a short wait.</summary>
        public byte[] RP1210_ReadMessage(short blockOnRead)
        {
            byte[] message;
            // A blocking read gives up after 50 ms here, while an RP1210 blocking read waits for a
            // message.
            return _received.TryTake(out message, blockOnRead != 0 ? 50 : 0) ? message : null;
        }

        /// <summary>PGN (3 bytes, least significant first), priority, source, destination, data.</summary>
        public static byte[] EncodeJ1939Message(J1939Message message)
        {
            var header = new byte[] { (byte)message.PGN, (byte)(message.PGN >> 8), (byte)(message.PGN >> 16), (byte)(message.Priority & 0x07), (byte)message.SourceAddress, (byte)message.DestinationAddress };
            return header.Concat(message.data.Take(message.dataLength)).ToArray();
        }

        /// <summary>Reads the layout <see cref="RP1210_ReadMessage"/> gives: a 4-byte timestamp, then the send layout.</summary>
        public static J1939Message DecodeJ1939Message(byte[] message)
        {
            return new J1939Message
            {
                PGN = (uint)(message[4] | message[5] << 8 | message[6] << 16),
                Priority = (byte)(message[7] & 0x07),
                SourceAddress = message[8],
                DestinationAddress = message[9],
                dataLength = (ushort)(message.Length - 10),
                data = message.Skip(10).ToArray()
            };
        }

        private void Receive(uint pgn, byte source, byte destination, byte[] data)
        {
            uint timestamp = (uint)Environment.TickCount;
            var header = new byte[] { (byte)(timestamp >> 24), (byte)(timestamp >> 16), (byte)(timestamp >> 8), (byte)timestamp };
            var message = new J1939Message { PGN = pgn, Priority = 6, SourceAddress = source, DestinationAddress = destination, data = data, dataLength = (ushort)data.Length };
            _received.Add(header.Concat(EncodeJ1939Message(message)).ToArray());
        }

        private bool CarryToController(Ecu ecu, byte[] payload)
        {
            try
            {
                if (ecu.Controller == null)
                {
                    ecu.Controller = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    ecu.Controller.Connect(ecu.Host, ecu.Port);
                    new Thread(() => ReceiveFromController(ecu)) { IsBackground = true }.Start();
                }
                ecu.Controller.Send(payload);
                return true;
            }
            catch (SocketException)
            {
                ecu.Controller = null;
                return false;
            }
        }

        /// <summary>
        /// Each CP packet from the controller travels back as one proprietary message, behind the
        /// same identifier byte; bytes between packets (console text) are not carried.
        /// </summary>
        private void ReceiveFromController(Ecu ecu)
        {
            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = ecu.Controller.Receive(buffer)) > 0)
                {
                    pending.AddRange(buffer.Take(read));
                    while (pending.Count >= 6)
                    {
                        if (pending[0] != 'C' || pending[1] != 'P')
                        {
                            pending.RemoveAt(0);
                            continue;
                        }
                        int length = 10 + (pending[4] | pending[5] << 8);
                        if (pending.Count < length)
                        {
                            break;
                        }
                        Receive(ProprietaryPgn, ecu.SourceAddress, 0xF9, new byte[] { 0 }.Concat(pending.Take(length)).ToArray());
                        pending.RemoveRange(0, length);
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

        public void Dispose()
        {
            foreach (var ecu in _ecus.Where(e => e.Controller != null))
            {
                ecu.Controller.Close();
            }
            _connected = false;
        }
    }
}

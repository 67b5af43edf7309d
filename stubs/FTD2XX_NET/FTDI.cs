// Stand-in for FTDI's D2XX managed wrapper (FTD2XX_NET, not served by any registry here): only the
// members the USB transport calls. Its adapters come from the FTDI_ADAPTERS setting, and each one
// reaches a controller stand-in over loopback TCP instead of a USB serial line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace FTD2XX_NET
{
    public class FTDI : IDisposable
    {
        /// <summary>
        /// Names the adapters: "serial=host:port[,COM port]" entries separated by ';', for example
        /// "FT01=127.0.0.1:2000,ttyUSB0". An adapter without a COM port has none to report.
        /// </summary>
        public const string AdaptersVariable = "FTDI_ADAPTERS";

        /// <summary>The controller's serial line: until the adapter matches it, no data passes.</summary>
        private const uint LineBaudRate = 115200;
        private const byte LineDataBits = 8;
        private const byte LineStopBits = 2;

        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_OTHER_ERROR
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        private class Adapter
        {
            public string SerialNumber;
            public string Host;
            public int Port;
            public string ComPort;
        }

        private Adapter _adapter;
        private Socket _socket;
        private uint _baudRate;
        private byte _dataBits;
        private byte _stopBits;

        private static List<Adapter> Adapters()
        {
            var setting = Environment.GetEnvironmentVariable(AdaptersVariable) ?? string.Empty;
            return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(entry =>
            {
                var serial = entry.Split('=');
                var target = serial[1].Split(',');
                var address = target[0].Split(':');
                return new Adapter
                {
                    SerialNumber = serial[0].Trim(),
                    Host = address[0].Trim(),
                    Port = int.Parse(address[1]),
                    ComPort = target.Length > 1 ? target[1].Trim() : null
                };
            }).ToList();
        }

        public bool IsOpen => _socket != null;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Adapters().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var adapters = Adapters();
            if (devicelist.Length < adapters.Count)
            {
                return FT_STATUS.FT_INSUFFICIENT_RESOURCES;
            }
            for (int i = 0; i < adapters.Count; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = adapters[i].SerialNumber };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            var adapter = Adapters().FirstOrDefault(a => a.SerialNumber == serialnumber);
            if (adapter == null)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            try
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(adapter.Host, adapter.Port);
                _socket = socket;
                _adapter = adapter;
                return FT_STATUS.FT_OK;
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
        }

        public FT_STATUS GetSerialNumber(out string SerialNumber)
        {
            SerialNumber = _adapter?.SerialNumber;
            return _adapter == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = _adapter?.ComPort;
            return ComPortName == null ? FT_STATUS.FT_OTHER_ERROR : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            _baudRate = BaudRate;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            // Parity is accepted but ignored here, while the D2XX wrapper sets it on the adapter,
            // so only baud rate, data bits and stop bits decide whether data passes.
            _dataBits = DataBits;
            _stopBits = StopBits;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS LineStatus()
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            // If the settings differ from the controller's line, every transfer fails with
            // FT_IO_ERROR. A real adapter would still report FT_OK and pass garbled bytes.
            return _baudRate == LineBaudRate && _dataBits == LineDataBits && _stopBits == LineStopBits ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            var status = LineStatus();
            if (status != FT_STATUS.FT_OK)
            {
                return status;
            }
            try
            {
                numBytesWritten = (uint)_socket.Send(dataBuffer, numBytesToWrite, SocketFlags.None);
                return FT_STATUS.FT_OK;
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            var status = LineStatus();
            if (status == FT_STATUS.FT_OK)
            {
                RxQueue = (uint)_socket.Available;
            }
            return status;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            var status = LineStatus();
            if (status != FT_STATUS.FT_OK)
            {
                return status;
            }
            try
            {
                // This returns at once with whatever has arrived, possibly zero bytes. The D2XX
                // Read waits for the requested count or its read timeout.
                numBytesRead = (uint)_socket.Receive(dataBuffer, (int)Math.Min(numBytesToRead, (uint)_socket.Available), SocketFlags.None);
                return FT_STATUS.FT_OK;
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        public FT_STATUS Close()
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            _socket.Close();
            _socket = null;
            return FT_STATUS.FT_OK;
        }

        public void Dispose()
        {
            if (IsOpen)
            {
                Close();
            }
        }
    }
}

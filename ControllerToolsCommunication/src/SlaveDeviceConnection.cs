using System;

using ControllerTools.Common;
using ControllerTools.Common.Device;
using ControllerTools.Common.Parameters;

using NLog;

namespace ControllerTools.Communication
{
    public partial class SlaveDeviceConnection
        : IDeviceConnection
    {
        private static readonly Logger Log = LogManager.GetLogger("SlaveDeviceConnection");

        #region IDeviceConnection Implementation

        /// <summary>
        /// Filled with a fresh instance at construction, then updated in place whenever a
        /// device info response from this address arrives.
        /// </summary>
        public PelsalixController ControllerInformation
        {
            get;
            set;
        }

        /// <summary>
        /// Accessors are empty, so handlers attached here are never stored or raised.
        /// </summary>
        public event DebugMessageReceivedEventHandler DebugMessageReceived
        {
            add { }
            remove { }
        }

        public DateTime LastReceived
        {
            get;
            set;
        }

        /// <summary>
        /// This is the device connection that actually opened the serial port.  This may be the same as this instance.
        /// Slave device instances only receive packets and pass them onto this connection instance.
        /// </summary>
        public IDeviceConnection MasterConnection { get; protected set; }

        /// <summary>
        /// Only drops the master reference; the master connection itself is left open for its other
        /// users.
        /// </summary>
        public void Dispose()
        {
            MasterConnection = null;
        }

        /// <summary>
        /// Always reports success because the master connection owns the transport.
        /// </summary>
        public bool Open(params object[] args)
        {
            return true;
        }

        /// <summary>
        /// This is used to lock and unlock the bus.  
        /// </summary>
        public void LockBus()
        {
        }

        /// <summary>
        /// The filter is built from the same address, so the master routes exactly the packets from
        /// this bus address here.
        /// </summary>
        public SlaveDeviceConnection(IDeviceConnection masterConnection, byte slaveAddress)
        {
            Address = slaveAddress;
			PacketFilter = new AddressFilter(Address);
            MasterConnection = masterConnection;
            ControllerInformation = new PelsalixController();
        }

        public event PacketReceivedEventHandler PacketReceived;

        public bool Read(byte[] data)
        {
            return MasterConnection.Read(data);
        }

        public byte Address { get; private set; }

        public bool Send(byte[] data)
        {
            return MasterConnection.Send(data);
        }

        public bool Send(Packet data)
        {
            return MasterConnection.Send(data);
        }

        public void StartReceiver()
        {
        }

        /// <summary>
        /// Called by the enumerator or the master connection for packets routed to this address.
        /// </summary>
        public void ReceivePacket(ReceivedPacket receivedPacket)
        {
            PacketReceivedEventArgs args = new PacketReceivedEventArgs(receivedPacket);
            
            //Process if this is a device information response
            if (receivedPacket.Packet.SourceAddress == Address && receivedPacket.Packet.Type == PacketType.DeviceInfoResponse)
            {
                Log.Debug("Slave {0} processing DeviceInfoResponse", Address);
                ControllerInformation.SerialNumber = DeviceInfoUnpacker.GetSerialNumber(receivedPacket.Packet);
                ControllerInformation.SoftwarePartNumber = DeviceInfoUnpacker.GetSoftwarePartNumber(receivedPacket.Packet);
                ControllerInformation.SoftwareVersion = DeviceInfoUnpacker.GetSoftwareVersion(receivedPacket.Packet);
                ControllerInformation.SlaveAddress = Address;
                ControllerInformation.HardwareRevision = DeviceInfoUnpacker.GetHardwareRevision(receivedPacket.Packet);
                ControllerInformation.DeviceName = DeviceInfoUnpacker.GetDeviceName(receivedPacket.Packet);
                ControllerInformation.PlatformId = DeviceInfoUnpacker.GetPlatformId(receivedPacket.Packet);
            }

            // Stamped for every packet, not only identity responses; the timeout check compares
            // against this.
            LastReceived = DateTime.Now;
            PacketReceived?.Invoke(this, args);
        }

        /// <summary>
        /// Sub-devices have no terminal or port of their own; the master owns the link.
        /// </summary>
        public bool SupportsTerminal { get { return false; } }
        public string SerialPort { get { return null; } }
        #endregion

        public IPacketFilter PacketFilter
        {
            get;
            private set;
        }


        public void Close()
        {
            //Do nothing for now
        }
    }
}

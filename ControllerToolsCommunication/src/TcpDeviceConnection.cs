using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

using ControllerTools.Common;
using ControllerTools.Common.Device;
using NLog;

namespace ControllerTools.Communication
{
    /// <summary>
    /// The TcpDeviceConnection class will track the state of a connection to a <see cref="PelsalixController"/>
    /// over a TCP socket.  A single connection can operate one or more <see cref="PelsalixController"/>
    /// objects.  Each controller will be identified by a unique bus address.
    /// </summary>
    public class TcpDeviceConnection : IDeviceConnection, IDisposable
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger("TcpDeviceConnection");

        /// <summary>
        /// The packet logger.
        /// </summary>
        private static readonly Logger PacketLog = LogManager.GetLogger("TCP");

        /// <summary>
        /// The poller that will call the receiver.
        /// </summary>
        private readonly IExecutionModel _poller;

        /// <summary>
        /// private ip object for wifi host and controller wifi connection checks.
        /// </summary>
        private readonly IPAddress _ip;

        /// <summary>
        /// private port for wifi host and controller wifi connection checks.
        /// </summary>
        private readonly int _port;

        /// <summary>
        /// Tracks whether this instance has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Stores an instance of the socket wrapper that contains the Socket instance.
        /// </summary>
        private ISocket _socket;

        /// <summary>
        /// Contains the packet being received currently.
        /// </summary>
        private ReceivedPacket _currentPacket;

        /// <summary>
        /// The collection of registered packet filters.
        /// </summary>
        private Dictionary<IPacketFilter, IDeviceConnection> filters;

        /// <summary>
        /// This object is the lock object for the connection class.  Any I/O operations that need
        /// to be serialized should lock on this object.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// A <see cref="CircularBuffer"/> that stores data as it comes in on the wire.  This
        /// circular buffer has a capacity of 4000 bytes created with its constructor.
        /// </summary>
        private CircularBuffer ReceiveQueue = new CircularBuffer(4000);

        /// <summary>
        /// IP Address
        /// </summary>
        public string IpAddress
        {
            get
            {
                return _ip.ToString();
            }
        }

        /// <summary>
        /// Port
        /// </summary>
        public int Port
        {
            get
            {
                return _port;
            }
        }

        /// <summary>
        /// Gets whether the socket is connected or not.
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return _socket.Connected;
            }
        }

        /// <summary>
        /// [Description("Raised when a packet is received from the controller on the wire.")]
        /// </summary>
        public event PacketReceivedEventHandler UnroutedPacketReceived;

        /// <summary>
        /// Gets or sets the time at which the last packet was received.
        /// </summary>
        public DateTime LastReceived { get; set; }

        /// <summary>
        /// Copied from SerialPortDeviceConnection
        /// </summary>
        public PelsalixController ControllerInformation { get; set; }

        /// <summary>
        /// Gets the master (bridge/dongle) address.
        /// </summary>
        public byte Address { get; private set; }

        /// <summary>
        /// Copied from SerialPortDeviceConnection
        /// </summary>
        public bool SupportsTerminal {
            get { return false; }
        }

        /// <summary>
        /// Copied from SerialPortDeviceConnection, added because it doesn't apply TCP
        /// </summary>
        public string SerialPort { get; private set; }

        /// <summary>
        /// Flags that the lock should be sent with the next communication attempt.  This flag is cleared
        /// after the next attempt regardless of success/failure.
        /// </summary>
        protected bool SendUsbLockKeyWithNextPacket { get; private set; }

        /// <summary>
        /// [Description("Raised when a packet is received from the controller on the wire.")]
        /// </summary>
        public event PacketReceivedEventHandler PacketReceived;

        /// <summary>
        /// Not supported in TCP, public so the interface can be met
        /// </summary>
        public event DebugMessageReceivedEventHandler DebugMessageReceived {
            add {} remove {}
        }

        /// <summary>
        /// Constructs a new <see cref="TcpDeviceConnection"/> instance around an open Socket and a
        /// <see cref="IExecutionModel"/> to drive the internal poller.
        /// </summary>
        /// <param name="socket">The open Socket to be used to communicate with controllers.</param>
        /// <param name="poller">The poller to call the internal receiver at regular intervals.</param>
        /// <param name="ip">TCP IP address for wifi cross checking</param>
        /// <param name="port">TCP port for wifi cross checking</param>
        public TcpDeviceConnection(ISocket socket, IExecutionModel poller, IPAddress ip, int port)
        {
            SerialPort = null;
            this._socket = socket;
            this._poller = poller;
            // The poller's target is bound here, but polling only begins when StartReceiver is
            // called.
            this._poller.Target = Receiver;
            this.ControllerInformation = new PelsalixController();
            this._currentPacket = null;
            this.filters = new Dictionary<IPacketFilter, IDeviceConnection>();
            this._ip = ip;
            this._port = port;
       }

        /// <summary>
        /// Closes the connection to the device.
        /// </summary>
        public void Close()
        {
            // Close takes the same lock as Receiver, Open and UpdateSocket, so a poll never reads
            // from a socket that is being shut down. The socket reference is kept after closing.
            lock (this._lock)
            {
                if (this._socket == null)
                {
                    Log.Debug("Close, _socket object is null");
                    return;
                }

                try
                {
                    // Shutdown runs only on a connected socket; a socket that is already
                    // disconnected is closed all the same.
                    if (this._socket.Connected)
                    {
                        this._socket.Shutdown(SocketShutdown.Both);
                    }
                    this._socket.Close();
                }
                catch (SocketException e)
                {
                    Log.Error(e, "TcpDeviceConnection::Close encountered exception (_socket)");
                }
                catch (ObjectDisposedException e)
                {
                    Log.Error(e, "TcpDeviceConnection::Close encountered exception (_socket)");
                }
            }
        }

        /// <summary>
        /// Sends the raw data to the device.
        /// </summary>
        /// <param name="data">The data that must be sent.</param>
        /// <returns>Returns a value indicating whether the send succeeded.</returns>
        public bool Send(byte[] data)
        {
            if (this._socket == null)
                return false;

            if (this._socket.Connected == false)
                return false;

            PacketLog.Debug("Sending data: Length {0}, Data {1}", data.Length, BitConverter.ToString(data, 0, data.Length).Replace("-", " "));

            try
            {
                int toSend = this._socket.Send(data, data.Length, SocketFlags.None);
                // Unlike Send(Packet), this overload never reconnects and never prepends the lock
                // key. A disconnected socket simply returns false.
                return toSend == data.Length;
            }
            catch (SocketException e)
            {
                Log.Error(e, "Unable to send the data.");
            }

            return false;
        }

        /// <summary>
        /// Reading on demand is not supported; the receiver polls the socket instead.
        /// </summary>
        public bool Read(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends the packet data to the device.
        /// </summary>
        /// <param name="data">The data that must be sent.</param>
        /// <returns>Returns a value indicating whether the send succeeded.</returns>
        public bool Send(Packet data)
        {
            if (this._socket == null)
            {
                Log.Info("Socket is null");
                return false;
            }

            if (!this._socket.Connected)
            {
                Log.Info("Socket was not connected, attempting to reconnect...");
                if (!Open())
                {
                    Log.Info("Could not open the connection to the device.");
                    return false;
                }
                // A fresh connection is treated like LockBus. The first packet sent after a
                // reconnect carries the lock key.
                this.SendUsbLockKeyWithNextPacket = true;
            }

            PacketLog.Debug("Sending packet {0}", data.ToString());

            var completePortion = data.GetCompletePortion();
            byte[] bytes;
            if (SendUsbLockKeyWithNextPacket)
            {
                // The flag is cleared before the send is attempted, so a failed send does not keep
                // the key for the next packet.
                SendUsbLockKeyWithNextPacket = false;

                // The key is placed in front of the packet's complete portion. For example, a
                // 10-byte portion is sent as key length plus 10 bytes, and both must go out in
                // full for this call to return true.
                bytes = new byte[completePortion.Count + DeviceConstants.UsbLockKey.Length];
                Array.Copy(DeviceConstants.UsbLockKey, bytes, DeviceConstants.UsbLockKey.Length);
                Array.Copy(completePortion.Array, 0, bytes, DeviceConstants.UsbLockKey.Length, completePortion.Count);
            }
            else
            {
                bytes = new byte[completePortion.Count];
                Array.Copy(completePortion.Array, bytes, completePortion.Count);
            }

            try
            {
                var toSend = this._socket.Send(bytes, bytes.Length, SocketFlags.None);
                // A partial send counts as failure. The caller learns nothing about how many bytes
                // went out.
                return toSend == bytes.Length;
            }
            catch (SocketException e)
            {
                Log.Error(e, "Unable to send the data.");
            }

            return false;
        }

        /// <summary>
        /// Starts the polling service which drives the internal receiver.
        /// </summary>
        public void StartReceiver()
        {
            this._poller.Start();
        }

        /// <summary>
        /// Opens the connection to the device using the parameters passed in.
        /// </summary>
        /// <param name="args">The arguments that the communication may require to connect to the controller.</param>
        /// <returns></returns>
        public bool Open(params object[] args)
        {
            lock (this._lock)
            {
                IPAddress[] hosts = Dns.GetHostAddresses(Dns.GetHostName());
                // Open refuses to connect unless at least one local address shares the
                // controller's prefix. Without such an address it returns false and the socket is
                // never touched.
                if (hosts.Count(x => CheckHostWifiConnected(x)) == 0)
                {
                    Log.Warn("Not connected to the controller WIFI");
                    return false;
                }
                try
                {
                    this._socket.Connect(_ip, _port);
                    return this._socket.Connected;
                }
                catch (SocketException exception)
                {
                    Log.Error(exception, "_socket.Connect failed for address {0}:{1}", this._ip, this._port);
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException from Connect goes to the caller, while socket
                    // errors are logged and reported as false.
                    throw ex;
                }
            }

            return false;
        }

        /// <summary>
        /// Forces the connection to include the configured unlock key in the next packet sent.  This is
        /// not guaranteed to be honored by the device, but will have some effect on the next request.
        /// </summary>
        public void LockBus()
        {
            this.SendUsbLockKeyWithNextPacket = true;
        }

        /// <summary>
        /// Registers a packet filter that will redirect any received packets that match the
        /// filter to the attached slave connection.
        /// </summary>
        /// <param name="filter">The filter for packets received from the wire.</param>
        /// <param name="receiver">The receiver that will receive packets that match the filter.</param>
        public void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
        {
            // The receiver is what filtered packets are delivered to through its ReceivePacket.
            lock (filters)
            {
                filters.Add(filter, receiver);
            }
        }

        /// <summary>
        /// Removed a packet filter that will no longer redirect received traffic to the attached slave
        /// connection.
        /// </summary>
        /// <param name="filter">The filter that must be removed.</param>
        public void UnregisterFilter(IPacketFilter filter)
        {
            lock (filters)
            {
                if (filters.Remove(filter))
                {
                    Log.Info(String.Format("Slave {0} routing filter removed.", filter.ToString()));
                }
            }
        }

        /// <summary>
        /// Handles a packet addressed to this connection.  If the packet is a device info response
        /// from the master address, the controller information is updated from it.  The packet is then
        /// passed on through the <see cref="PacketReceived"/> event.
        /// </summary>
        /// <param name="packet">A <see cref="ReceivedPacket"/> received on the wire.</param>
        public void ReceivePacket(ReceivedPacket packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            // Controller identity is refreshed only from device info responses whose source is the
            // master address. All other packets pass straight to PacketReceived unchanged.
            if (packet.Packet.SourceAddress == Address && packet.Packet.Type == PacketType.DeviceInfoResponse)
            {
                ControllerInformation.SlaveAddress = Address;
                ControllerInformation.SerialNumber = DeviceInfoUnpacker.GetSerialNumber(packet.Packet);
                ControllerInformation.SoftwarePartNumber = DeviceInfoUnpacker.GetSoftwarePartNumber(packet.Packet);
                ControllerInformation.SoftwareVersion = DeviceInfoUnpacker.GetSoftwareVersion(packet.Packet);
                ControllerInformation.DeviceName = DeviceInfoUnpacker.GetDeviceName(packet.Packet);
                ControllerInformation.HardwareRevision = DeviceInfoUnpacker.GetHardwareRevision(packet.Packet);
                ControllerInformation.PlatformId = DeviceInfoUnpacker.GetPlatformId(packet.Packet);
            }

            PacketLog.Debug("Packet Received: {0}", packet.Packet.ToString());

            // LastReceived is set only for packets handled here. Packets routed to a filter or
            // raised as unrouted do not change it.
            this.LastReceived = DateTime.Now;
            this.PacketReceived?.Invoke(this, new PacketReceivedEventArgs(packet));
        }

        /// <summary>
        /// Creates a slave connection for the given address on top of this TCP connection.
        /// </summary>
        /// <param name="slaveAddress">address for slave connection</param>
        /// <returns>a new TCP connection override</returns>
        public SlaveDeviceConnection CreateSlaveConnection(byte slaveAddress)
        {
            return new TcpSlaveDeviceConnection(this, slaveAddress);
        }

        /// <summary>
        /// check for host ip address matching wifi controller network ip address
        /// </summary>
        /// <param name="hostIp">IP Address of host</param>
        /// <returns>bool evaluation of host/controller connection</returns>
        private bool CheckHostWifiConnected(IPAddress hostIp)
        {
            byte[] hostIPBytes = hostIp.GetAddressBytes();
            byte[] controllerIPBytes = this._ip.GetAddressBytes();
            for (int i = 0; i < Math.Min(hostIPBytes.Length - 1, controllerIPBytes.Length - 1); i++)
            {
                if (hostIPBytes[i] != controllerIPBytes[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Disposes this <see cref="TcpDeviceConnection"/> instances and releases any
        /// allocated resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Replaces underlying network socket maintained for communication with device.
        /// </summary>
        /// <param name="socket"></param>
        public void UpdateSocket(ISocket socket)
        {
            // Swapping under the lock keeps a running Receiver or Open on one socket for its whole
            // step. The previous socket is not closed here.
            lock (_lock)
            {
                this._socket = socket;
            }
        }

        /// <summary>
        /// Receiving method used to poll the socket for data.
        /// </summary>
        /// <returns>Returns a value indicating whether the receiver should continue polling for input.</returns>
        internal bool Receiver()
        {
            int bytesAvailable;

            lock (this._lock)
            {
                // Checks for a closed connection or a socket in a bad state and exits.
                if (_socket == null)
                    return false;

                if (!_socket.Connected)
                    return false;

                bytesAvailable = 0;
                try
                {
                    bytesAvailable = this._socket.Available;
                }
                catch (SocketException e)
                {
                    Log.Error(e, "Unable to get the number of bytes available.");
                    return false;
                }

                if (bytesAvailable > 0)
                {
                    // Reads are clamped to the queue's free space so AddRange never overflows the
                    // 4000-byte buffer. Bytes left over stay in the socket and are read on a later
                    // poll. Because of this clamp, read is at most 4000 and fits the ushort cast
                    // below.
                    if (bytesAvailable > this.ReceiveQueue.Available)
                    {
                        bytesAvailable = this.ReceiveQueue.Available;
                    }

                    var buffer = new byte[bytesAvailable];
                    var read = 0;

                    try
                    {
                        read = this._socket.Receive(buffer, bytesAvailable, SocketFlags.None);
                    }
                    catch (SocketException e)
                    {
                        Log.Error(e, "Unable to read from the socket.");
                        return false;
                    }

                    this.ReceiveQueue.AddRange(buffer, (ushort)read);
                }

                // Parse the packet from the incoming data in the buffer, if we have enough to make one.
                if (this.ReceiveQueue.Count >= Packet.HeaderSize)
                {
                    ushort packetLength = 0;
                    var tempBytes = this.ReceiveQueue.Peek(Packet.HeaderSize);

                    // Validate reads only the 6-byte header and sets packetLength to the full
                    // packet size. On a bad header exactly one byte is dropped, so the next poll
                    // retries one byte further on. This lets the stream resynchronise after noise
                    // or a cut-off packet without losing a good packet that starts inside the bad
                    // bytes.
                    if (Packet.Validate(tempBytes, out packetLength) == false)
                    {
                        // The packet was invalid, remove one byte from the buffer.
                        PacketLog.Warn("Dropping byte {0}", tempBytes[0].ToString("X2"));
                        this.ReceiveQueue.Remove();
                    }
                    // If there's enough data in the queue to honor the packet's defined length
                    // complete it and send it.
                    else if (this.ReceiveQueue.Count >= packetLength)
                    {
                        this._currentPacket = new ReceivedPacket();

                        // Otherwise - complete the packet (it's good) and route it through
                        // the receiver.
                        var bytes = this.ReceiveQueue.Get(packetLength);
                        this._currentPacket.Packet.SetData(bytes);

                        if (this._currentPacket.Packet.IsComplete)
                        {
                            this._currentPacket.ReceiveComplete();

                            // Packets from any address other than the master Address go through
                            // the filters. Packets from the master go to ReceivePacket, which can
                            // update ControllerInformation.
                            if (this._currentPacket.Packet.SourceAddress != Address)
                            {
                                Log.Trace("Packet received from the slave address {0}.", this._currentPacket.Packet.SourceAddress);

                                var filtered = false;

                                // Walk the collection of filters with their connection to determine
                                // whether the data needs to be routed to a connection other right now.
                                // Filters are added and removed on other threads under the same lock.
                                lock (this.filters)
                                {
                                    foreach (var filter in this.filters)
                                    {
                                        if (filter.Key.Apply(this._currentPacket.Packet))
                                        {
                                            // Filter matches, redirect the data to our slave connection.
                                            filter.Value.ReceivePacket(this._currentPacket);
                                            filtered = true;
                                            break;
                                        }
                                    }
                                }

                                // No filter matched, raise the unrouted packet event.
                                if (!filtered)
                                {
                                    Log.Debug("No filtering redirect available, triggering the redirect event now");
                                    this.ProcessUnroutedPacket(this._currentPacket);
                                }
                            }
                            else
                            {
                                PacketLog.Trace("Packet received for the address {0}.", this._currentPacket.Packet.SourceAddress);
                                this.ReceivePacket(this._currentPacket);
                            }

                            // The packet has been handed off by this point, so the reference is
                            // dropped before the next packet is built.
                            this._currentPacket = null;
                        }
                    }

                    // We processed bytes, so exit with true.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Disposes this <see cref="TcpDeviceConnection"/> instances and releases any
        /// allocated resources.
        /// </summary>
        /// <param name="disposing">A value indicating whether this method is disposing externally.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Disposing closes the socket, as Close does.
            if (disposing && !this._disposed)
            {
                this.Close();
                this._disposed = true;
            }
        }

        /// <summary>
        /// Raises the unrouted packet event for a received packet that matched no registered filter.
        /// </summary>
        /// <param name="receivedPacket">The packet that is being redirected.</param>
        private void ProcessUnroutedPacket(ReceivedPacket receivedPacket)
        {
            this.UnroutedPacketReceived?.Invoke(this, new PacketReceivedEventArgs(receivedPacket));
        }
    }
}

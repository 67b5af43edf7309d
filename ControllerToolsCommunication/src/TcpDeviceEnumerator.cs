/*
 * Discovers one TCP host and the sub-devices behind it. Each StartEnumeration pass runs on a
 * background worker. GetConnectedDevices reopens the host if needed and sends it a CRC-checked
 * DeviceInfoRequest. The worker then sleeps for the timeout while the host's packet events fill
 * the shared lists. Finally, the completion handler adds the results to the repository, drops
 * timed-out connections and raises EnumerationCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ControllerTools.Common;
using ControllerTools.Common.Device;
using NLog;

namespace ControllerTools.Communication
{
    public class TcpDeviceEnumerator : IDeviceEnumeratorService
    {
        private static readonly Logger Log = LogManager.GetLogger("TcpDeviceEnumerator");
        private readonly IDeviceRepository _deviceRepository;
        /// <summary>
        /// Hosts that sent any packet since the last pass cleared it, plus sub-devices the worker
        /// moves in; guarded by locking _slaveDevices and replaced outright by
        /// GetConnectedDevicesCompleted.
        /// </summary>
        private IList<IDeviceConnection> _discoveredDevices;
        /// <summary>
        /// Sub-devices created from unrouted packets, held until the worker moves them into the
        /// discovered list; this instance is also the lock for both lists.
        /// </summary>
        private IList<IDeviceConnection> _slaveDevices;
        /// <summary>
        /// Hosts this enumerator opens and probes itself; the constructor adds exactly one.
        /// </summary>
        private readonly IList<TcpDeviceConnection> _expectedDevices;
        /// <summary>
        /// Milliseconds a connection may go without a packet before CheckTimeouts removes it.
        /// </summary>
        public int ConnectionTimeout
        {
            get;
            set;
        }

        public const int DefaultTimeout = 1000;
        public const int DefaultConnectionTimeout = 5000;

        /// <summary>
        /// Serialises GetConnectedDevices passes; it is separate from the _slaveDevices lock the
        /// receive thread takes.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// The default host is a single fixed address and port, and its packet events feed the
        /// discovered and sub-device lists.
        /// </summary>
        public TcpDeviceEnumerator(IDeviceRepository deviceRepository, IExecutionModel receiveExecutionModel)
            : this(deviceRepository, receiveExecutionModel, IPAddress.Parse("192.168.5.1"), 2000)
        {
        }

        /// <summary>
        /// Looks for the host at the address and port given.
        /// </summary>
        public TcpDeviceEnumerator(IDeviceRepository deviceRepository, IExecutionModel receiveExecutionModel, IPAddress address, int port)
        {
            _deviceRepository = deviceRepository;
            _discoveredDevices = new List<IDeviceConnection>();
            _slaveDevices = new List<IDeviceConnection>();
            _boundDevice = null;

            //Add default host devices to be discovered
            _expectedDevices = new List<TcpDeviceConnection>()
            {
                new TcpDeviceConnection(new PelsalixSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), receiveExecutionModel, address, port),
            };
            // Any packet from the host marks it as discovered, while packets it reports as
            // unrouted become sub-device connections.
            _expectedDevices[0].PacketReceived += TcpDeviceEnumerator_PacketReceived;
            _expectedDevices[0].UnroutedPacketReceived += UnroutedPacketReceived;

            ConnectionTimeout = DefaultConnectionTimeout;
        }

        public IList<IDeviceConnection> GetConnectedDevices()
        {
            lock (_lock)
            {
                List<IDeviceConnection> oldDevices;
                // The receive thread fills the discovered and sub-device lists under the lock of
                // _slaveDevices, which is held only while a list is used.
                lock (_slaveDevices)
                {
                    // Snapshot of hosts heard from since the last pass; the live list is then
                    // emptied so this pass's replies refill it.
                    oldDevices = _discoveredDevices.ToList();
                    _discoveredDevices.Clear();
                }

                
                foreach (TcpDeviceConnection expectedDevice in _expectedDevices)
                {
                    // A host that sent nothing since the last pass is closed and given a fresh
                    // socket; the list starts empty, so on the first pass the host is reset before
                    // it is opened, while a host that keeps answering keeps its connection.
                    if (!oldDevices.Contains(expectedDevice))
                    {
                        expectedDevice.Close();
                        expectedDevice.UpdateSocket(new PelsalixSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
                    }

                    if (!expectedDevice.IsOpened)
                    {
                        try
                        {
                            expectedDevice.Open();
                            expectedDevice.StartReceiver();
                        }
                        catch (InvalidOperationException ex)
                        {
                            Log.Error(ex, "Invalid operation on the socket for the expected TCP connection.");
                            // The socket is replaced so the next pass retries Open on a new one;
                            // IsOpened stays false, so this pass skips the host.
                            expectedDevice.UpdateSocket(new PelsalixSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
                        }
                    }

                    // A host that could not be opened gets no request this pass, so it stays out
                    // of the discovered list.
                    if (!expectedDevice.IsOpened)
                        continue;
                    //Send discovery request
                    expectedDevice.LockBus();
                    Packet packet = new Packet(PacketType.DeviceInfoRequest);
                    packet.InitializeHeader();
                    packet.Append((byte)1);
                    packet.UpdateLength();                    
                    ArraySegment<byte> data = packet.GetCompletePortion();

                    // The CRC below is computed from index 0 of the underlying array for Count
                    // bytes, so a nonzero offset would checksum the wrong bytes; inside the worker
                    // this exception surfaces as the completion Error.
                    if (data.Offset != 0)
                    {
                        throw new Exception("Buffer not aligned properly");
                    }

                    byte[] buffer = data.Array;

                    // The CRC is seeded with all bits set and covers the complete portion taken
                    // before the CRC itself is appended.
                    UInt32 crc = 0xFFFFFFFF;

                    crc = crc32.calculate_crc32(crc, ref buffer, 0, data.Count);

                    packet.Append(crc);

                    expectedDevice.Send(packet);
                }
            }           

            // This is the live list, just cleared, which the receive thread refills while the
            // worker sleeps, so the worker's result holds the replies that arrive during that
            // wait.
            return _discoveredDevices;
        }

        public bool GetConnectedDevicesCompleted(IList<IDeviceConnection> devices)
        {
            // Replaces the shared list outright and raises EnumerationCompleted only for a
            // non-null list; returns true in every case.
            _discoveredDevices = devices;

            if (_discoveredDevices != null)
            {
                EnumerationCompleted?.Invoke(this, _discoveredDevices);
            }

            return true;
        }

        private IDeviceConnection _boundDevice;
        private BackgroundWorker _backgroundWorker;
        public void BindToConnection(IDeviceConnection connection)
        {
            _boundDevice = connection;
        }

        public event EnumerationCompleted EnumerationCompleted;

        public IList<IDeviceConnection> DiscoveredDevices
        {
            get
            {
                return _discoveredDevices;
            }
        }

        public bool StartEnumeration()
        {
            return StartEnumeration(DefaultTimeout);
        }

        /// <summary>
        /// Starts the device enumeration.
        /// </summary>
        /// <param name="timeout">
        /// The time, in milliseconds, to wait before reporting the discovered devices. This gives
        /// the application time to respond to the requests.
        /// </param>
        public bool StartEnumeration(int timeout)
        {
            if (_backgroundWorker == null)
            {
                _backgroundWorker = new BackgroundWorker();

                _backgroundWorker.DoWork += BackgroundWorkerOnDoWork;
                _backgroundWorker.RunWorkerCompleted += BackgroundWorkerOnRunWorkerCompleted;
            }

            // A pass still sleeping or finishing is not restarted; the extra request is dropped
            // and still reports success.
            if (_backgroundWorker.IsBusy)
            {
                return true;
            }

            try
            {
                // The timeout travels as a boxed int, which the DoWork handler unboxes for its
                // sleep.
                _backgroundWorker.RunWorkerAsync(timeout);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception when trying to run the TcpDeviceEnumerator");
            }

             return true;

        }

        private void BackgroundWorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            // Probes the host and returns the live discovered list, which this method then
            // extends.
            IList<IDeviceConnection> discoveredDevices = GetConnectedDevices();
           
            //Give the application time to respond, get a valid result, and report it as a return value
            if (doWorkEventArgs.Argument is int)
            {
                Thread.Sleep((int)doWorkEventArgs.Argument);
            }

            // The receive thread adds sub-devices under the same lock.
            lock (_slaveDevices)
            {
                // Sub-devices are appended to the same list the host replies went into, and
                // clearing _slaveDevices keeps them from being added again next pass.
                foreach (IDeviceConnection slaveConnection in _slaveDevices)
                {
                    discoveredDevices.Add(slaveConnection);
                }

                _slaveDevices.Clear();
            }

            doWorkEventArgs.Result = discoveredDevices;

        }

        private void BackgroundWorkerOnRunWorkerCompleted(
            object sender, 
            RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            // A failed pass has no result to read, and reports no devices.
            if (runWorkerCompletedEventArgs.Error != null)
            {
                Log.Error(runWorkerCompletedEventArgs.Error, "TCP device enumeration failed");
            }
            IList<IDeviceConnection> discoveredDevices = runWorkerCompletedEventArgs.Error == null ? runWorkerCompletedEventArgs.Result as IList<IDeviceConnection> : null;

            if (discoveredDevices != null)
            {
                // The list is still the one the receive thread adds to, so it is walked under the
                // same lock.
                lock (_slaveDevices)
                {
                    foreach (IDeviceConnection device in discoveredDevices)
                    {                   
                        _deviceRepository.Add(device);
                    }
                }
            }

            // Timeouts are checked after every pass, including a failed one.
            CheckTimeouts();

            if (_discoveredDevices != null)
            {
                EnumerationCompleted?.Invoke(this, _discoveredDevices);
            }
        }

        private void BackgroundWorkerOnProgressChanged(
            object sender, 
            ProgressChangedEventArgs progressChangedEventArgs)
        {
            if (progressChangedEventArgs.ProgressPercentage == 100)
            {
                return;
            }
        }

        /// <summary>
        /// Runs on the receive thread, under the lock the worker holds while it uses the list.
        /// Duplicates are skipped.
        /// </summary>
        void TcpDeviceEnumerator_PacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            lock (_slaveDevices)
            {
                // Any packet from a host adds it once; GetConnectedDevices checks this list to
                // decide whether to reset the host's socket.
                if (!_discoveredDevices.Contains(device))
                {
                    _discoveredDevices.Add(device);
                }
            }
        }

        private void UnroutedPacketReceived(IDeviceConnection device, PacketReceivedEventArgs packetReceivedEventArgs)
        {
            // Unrouted packets from any other kind of connection are ignored.
            TcpDeviceConnection tcpDevice = device as TcpDeviceConnection;
            if (tcpDevice != null)
            {
                Log.Info("Creating slave connection instance");
                // A slave is built for the packet's source address before the duplicate check; if
                // a match exists this new instance is dropped.
                SlaveDeviceConnection slaveConnection = tcpDevice.CreateSlaveConnection(packetReceivedEventArgs.ReceivedPacket.Packet.SourceAddress);
                IDeviceConnection existing = null;
                // The match is a sub-device of the same host with the same address.
                lock (_slaveDevices)
                {
                    // A device that is not a slave yields null for its master, so it never
                    // matches.
                    existing = _discoveredDevices.FirstOrDefault((d) => d.Address == slaveConnection.Address && (d as SlaveDeviceConnection)?.MasterConnection == tcpDevice);
                    if (existing != null)
                    {
                        Log.Info("Slave device already exists.");
                        slaveConnection = existing as SlaveDeviceConnection;
                    }
                    else
                    {
                        Log.Info("Starting receiver for the slave device.");
                        slaveConnection.LockBus();
                        slaveConnection.StartReceiver();

                        // New slaves wait in _slaveDevices until the worker moves them to the
                        // discovered list and the completion handler adds them to the repository.
                        _slaveDevices.Add(slaveConnection);

                        // Pairs the slave's address filter with the slave on the host;
                        // RemoveSlaveFromRepository reverses it with UnregisterFilter.
                        tcpDevice.RegisterFilter(slaveConnection.PacketFilter, slaveConnection);
                    }
                }
				
				// The triggering packet is passed on to the slave, so a DeviceInfoResponse fills
				// its controller details and its LastReceived is stamped.
				slaveConnection.ReceivePacket(packetReceivedEventArgs.ReceivedPacket);
            }
        }

        /// <summary>
        /// Removes any devices no longer being actively polled (determined if the device has timed out).
        /// </summary>
        private void CheckTimeouts()
        {
            // Only TCP hosts and TCP sub-devices are considered; other connection types in the
            // same repository are left alone.
            List<IDeviceConnection> devices = _deviceRepository.Get(d => d is TcpDeviceConnection || d is TcpSlaveDeviceConnection).ToList();

            //For Tcp connections the key is IP address.
            //For serial connections it is the COM port and the address
            List<IDeviceConnection> toRemove = new List<IDeviceConnection>();

            foreach (var device in devices)
            {
                // A connection is kept while its last packet is no older than ConnectionTimeout:
                // with 5000 ms, a device last heard 4 s ago stays and one heard 6 s ago is
                // removed.
                if (device.LastReceived.AddMilliseconds(ConnectionTimeout) >= DateTime.Now)
                    continue;

                //Remove slaves directly here, if a master device is timed out then the next loop will clean up remaining slaves
                if (device is TcpSlaveDeviceConnection)
                {
                    RemoveSlaveFromRepository(device as SlaveDeviceConnection);
                }
                else
                {
                    // Hosts are only queued here so their slaves can be matched by master before
                    // the host is closed.
                    toRemove.Add(device);
                }
            }

            List<IDeviceConnection> remainingSlaves = _deviceRepository.Get(d => d is TcpSlaveDeviceConnection).ToList();

            foreach (var remainingSlave in remainingSlaves)
            {
                SlaveDeviceConnection connection = remainingSlave as SlaveDeviceConnection;

                // A slave whose host timed out is removed even if its own last packet is recent.
                if (toRemove.Contains(connection.MasterConnection))
                    RemoveSlaveFromRepository(connection);
            }

            //Close and remove any connections that were turned off
            foreach (IDeviceConnection device in toRemove)
            {
                TcpDeviceConnection connection = device as TcpDeviceConnection;
                Log.Info(string.Format("Removing inactive TCP connection for device {0} ({1}:{2})", connection.Address, connection.IpAddress, connection.Port));
                connection.Close();
                _deviceRepository.Remove(connection);

                // The expected host gets a fresh socket so the next GetConnectedDevices pass can
                // open it again.
                if (_expectedDevices.Contains(connection))
                {
                    connection?.UpdateSocket(new PelsalixSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
                }
            }
        }

        private void RemoveSlaveFromRepository(SlaveDeviceConnection slave)
        {
            // MasterConnection is null after Dispose, so a disposed slave has no filter to
            // unregister.
            if (slave.MasterConnection != null)
            {
                slave.MasterConnection.UnregisterFilter(slave.PacketFilter);
            }

            slave.Close();
            _deviceRepository.Remove(slave);  
        }
    }
}

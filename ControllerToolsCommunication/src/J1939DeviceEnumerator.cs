using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using ControllerTools.Common.Device;
using NLog;

namespace ControllerTools.Communication
{
    /// <summary>
    /// Finds J1939 controllers by broadcasting a claim address request and collecting the replies
    /// that arrive during a fixed wait; devices are added to the repository when a background run
    /// completes, and stale ones are removed.
    /// </summary>
    public class J1939DeviceEnumerator : IDeviceEnumeratorService
    {
        /// <summary>
        /// Milliseconds to wait for claim address replies when no timeout is given.
        /// </summary>
        public const int DefaultTimeout = 2000;
        /// <summary>
        /// Milliseconds a device may stay silent before CheckTimeouts removes it from the
        /// repository.
        /// </summary>
        public const int DefaultConnectionTimeout = 5000;
        private readonly IDeviceRepository _deviceRepository;
        private IList<IDeviceConnection> _discoveredDevices;
        private readonly J1939DeviceConnectionManager _connectionManager;
        private static readonly Logger Log = LogManager.GetLogger("J1939DeviceEnumerator");
        private BackgroundWorker _deviceEnumeratorWorker;
        private IDeviceConnection _boundDevice;

        public int ConnectionTimeout { get; set; }

        public J1939DeviceEnumerator(IDeviceRepository deviceRepository, IDeviceConnectionManager connectionManager)
        {
            _deviceRepository = deviceRepository;
            _discoveredDevices = new List<IDeviceConnection>();
            _boundDevice = null;
            ConnectionTimeout = DefaultConnectionTimeout;

            // There really is no other way to do this than assuming knowledge of the manager passed in
            _connectionManager = connectionManager as J1939DeviceConnectionManager;
        }

        public string DeviceName { get; set; }

        public IList<IDeviceConnection> GetConnectedDevices(int timeout)
        {
            // transmit the claim address request
            byte[] txData = J1939.GetClaimAddressRequest();

            // Replies are not read here; ReceiveMessage adds them to _discoveredDevices on another
            // thread while this one sleeps.
            _connectionManager.Write(txData);

            // sleep our timeout value to allow for reception
            Thread.Sleep(timeout);

            // return our list of connections that we have found so far
            return _discoveredDevices;
        }

        public IList<IDeviceConnection> GetConnectedDevices()
        {
            return GetConnectedDevices(DefaultTimeout);
        }

        public bool IsPolling { get; private set; }

        public event EnumerationCompleted EnumerationCompleted;

        public IList<IDeviceConnection> DiscoveredDevices
        {
            get { return _discoveredDevices; }
        }

        public bool StartEnumeration()
        {
            return StartEnumeration(DefaultTimeout);
        }

        public bool StartEnumeration(int timeout)
        {
            Log.Debug(string.Format("Starting J1939 device enumeration (timeout={0})", timeout));

            if (_deviceEnumeratorWorker == null)
            {
                _deviceEnumeratorWorker = new BackgroundWorker();
                _deviceEnumeratorWorker.DoWork += _deviceEnumerator_DoWork;
                _deviceEnumeratorWorker.RunWorkerCompleted += _deviceEnumeratorOnRunWorkerCompleted;
            }

            // A second start while a run is active reuses that run and reports success instead of
            // queuing another.
            if (_deviceEnumeratorWorker.IsBusy)
            {
                return true;
            }

            try
            {
                // The timeout goes in as the worker argument and DoWork converts it back to an
                // int.
                _deviceEnumeratorWorker.RunWorkerAsync(timeout);
            }
            catch (InvalidOperationException ex)
            {
                Log.Error(ex, "Failed to run the enumerator");
                throw;
            }

            return true;
        }

        /// <summary>
        /// Claims this enumerator and all discoveries to the target specified.
        /// </summary>
        public void BindToConnection(IDeviceConnection connection)
        {
            _boundDevice = connection;
        }

        private void _deviceEnumeratorOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result cannot be read when DoWork threw, so devices stays null: the repository is
            // not updated but timeouts are still checked.
            var devices = e.Error == null ? e.Result as IList<IDeviceConnection> : null;

            if(devices != null)
            {
                // The worker's list is the same instance as _discoveredDevices, so this assignment
                // keeps the same object.
                _discoveredDevices = devices;

                // add all discovered devices to our repository
                foreach(var dev in _discoveredDevices)
                {
                    // Devices from earlier runs may be added again; handling duplicates is up to
                    // the repository.
                    _deviceRepository.Add(dev);
                }
            }

            // check for timeout issues
            CheckTimeouts();

            // trigger the event args
            if(_discoveredDevices != null)
            {
                EnumerationCompleted?.Invoke(this, _discoveredDevices);
            }
        }

        private void CheckTimeouts()
        {
            // get a list of all devices connected
            var devices = _deviceRepository.Get(connection => connection is J1939Connection);

            foreach(var device in devices)
            {
                // grab the timestamp of the last received date and throw it out if it times out
                if(device.LastReceived.AddMilliseconds(ConnectionTimeout) < DateTime.Now)
                {
                    Log.Warn("J1939 device connection timeout for device " + device.ControllerInformation.SlaveAddress);
                    _deviceRepository.Remove(device);
                }
            }
        }

        /// <summary>
        /// This entry point function is meant to be executed within a background process, as
        /// designed the only information coming out is the parameters returned from the worker
        /// completed event.
        /// </summary>
        private void _deviceEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            int timeout = DefaultTimeout;

            // grab the timeout value from the event
            if(e != null)
            {
                try
                {
                    // A null argument converts to 0, which means no wait; only a value that cannot
                    // be converted falls back to DefaultTimeout.
                    timeout = Convert.ToInt32(e.Argument);
                }
                catch
                {
                    timeout = DefaultTimeout;
                }
            }

            Log.Debug("Starting J1939 device polling");

            // clear the current list of discovered devices; replies add to it on the receiver
            // thread, under the same lock
            lock (_discoveredDevices)
            {
                _discoveredDevices.Clear();
            }

            // mark our device enumerator as active
            IsPolling = true;

            // start the enumeration process
            var deviceList = GetConnectedDevices(timeout);

            // return the list of connections that were discovered
            e.Result = deviceList;

            // mark our device enumerator as complete
            IsPolling = false;

            Log.Debug(string.Format("Finished J1939 device polling ({0} devices found)", deviceList.Count));
        }

        internal void ReceivedPollingResponse(IDeviceConnection connection)
        {
            lock (_discoveredDevices)
            {
                if (!_discoveredDevices.Contains(connection))
                {
                    _discoveredDevices.Add(connection);
                }
            }
        }

        /// <summary>
        /// Handles one incoming bus message and returns the connection for its sender, creating one
        /// for a new device from the accepted maker; other message types return null.
        /// </summary>
        internal IDeviceConnection ReceiveMessage(J1939DeviceConnectionManager connectionManager, rp1210.J1939Message message, IDeviceConnection connection)
        {
            // set our return to default
            IDeviceConnection deviceConnection = null;

            // handle the claim address messages
            if(message.PGN == J1939.J1939ClaimAddressMessagePgn)
            {
                // calculate the manufacturer code
                uint mfg = (uint)((message.data[2] & 0xE0) >> 5);
                mfg |= (uint)(message.data[3] << 3);

                short ecuAddress = message.SourceAddress;

                // easier to understand by lining up the conditional statements
                if(connection == null && mfg == 587)
                {
                    Log.Debug("Found a new J1939 device on the polling transmission");

                    // create the connection
                    connection = new J1939Connection((byte)ecuAddress);
                    connection.Open(connectionManager);
                }
                else if(connection != null)
                {
                    Log.Debug("Updating the information for device " + ecuAddress);
                }
                else
                {
                    Log.Debug("Dropping claim address from unknown J1939 manufacturer " + mfg);
                }

                // handle sending the device info request
                if(connection != null)
                {
                    // Every claim from a known or new device triggers a new info request, which
                    // also refreshes LastReceived.
                    TransmitDeviceInfoRequest(connection);
                }

                // return our connection, if available
                deviceConnection = connection;

                // make sure the connection is added to our reported connections
                lock (_discoveredDevices)
                {
                    if(deviceConnection != null && !_discoveredDevices.Contains(deviceConnection))
                    {
                        _discoveredDevices.Add(deviceConnection);
                    }
                }
            }

            return deviceConnection;
        }

        /// <summary>
        /// This function will transmit a device info request to the current device to follow
        /// the enumeration sequence.
        /// </summary>
        private static void TransmitDeviceInfoRequest(IDeviceConnection connection)
        {
            // build the device info request
            var deviceInfoRequest = new Packet(PacketType.DeviceInfoRequest);

            // The order matters: the length is updated after the payload is appended, and the CRC
            // is applied last so that it covers the final header and length.
            deviceInfoRequest.InitializeHeader(0);
            deviceInfoRequest.Append(0x01);
            deviceInfoRequest.UpdateLength();
            PacketCrc.ApplyCrc(deviceInfoRequest);

            if (!connection.Send(deviceInfoRequest))
            {
                Log.Error("Failed to send the info request to continue the enumeration");
            }

            // make sure we update the last received field
            connection.LastReceived = DateTime.Now;
        }
    }
}

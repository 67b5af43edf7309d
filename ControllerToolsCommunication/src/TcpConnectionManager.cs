/*
 * Wires TCP device discovery into a polling loop. Start takes the repository and enumerator from
 * the init parameters and points the polling execution model at ExecuteDevicePolling, which starts
 * an enumeration pass on each tick. Stop closes the TCP host connections in the repository, and it
 * reads the repository that Start stores, so Start must run first.
 */
using ControllerTools.Common;

using System;
using System.Net.Sockets;
using System.Collections.Generic;

using NLog;

namespace ControllerTools.Communication
{
    public partial class TcpConnectionManager : IDeviceConnectionManager
    {
        private IDeviceRepository _deviceRepository;
        private IDeviceEnumeratorService _deviceEnumeratorService;
        private readonly object _lock = new object();

        public TcpConnectionManager()
        {
        }

        public IDeviceEnumeratorService Enumerator
        {
            get
            {
                return _deviceEnumeratorService;
            }
        }

        public void Start(ConnectionManagerInitParameters parameters)
        {
            lock (_lock)
            {
                // Only the TCP subtype carries the polling execution model, so any other parameter
                // type is rejected before any field changes.
                TcpConnectionManagerInitParameters tcpParameters = parameters as TcpConnectionManagerInitParameters;
                if (tcpParameters == null)
                {
                    throw new ArgumentException("Expected instance of TcpConnectionManagerInitParameters", "parameters");
                }

                _deviceRepository = parameters.DeviceRepository;
                // An enumerator that is not a TcpDeviceEnumerator leaves this null, and every poll
                // then returns false without enumerating.
                _deviceEnumeratorService = parameters.DeviceEnumerator as TcpDeviceEnumerator;
                
                tcpParameters.DevicePollingExecutionModel.Target = ExecuteDevicePolling;
            }
        }

        /// <summary>
        /// This method gets targeted in the polling execution method
        /// to run each time the polling thread calls the target delegate.
        /// </summary>
        private bool ExecuteDevicePolling()
        {
            if (_deviceEnumeratorService == null)
            {
                return false;
            }
            
            lock (_lock)
            {
                _deviceEnumeratorService.StartEnumeration();
            }

            return true;
        }

        public void Stop()
        {
            // Only TcpDeviceConnection hosts are closed; slave connections in the repository are
            // not touched.
            IList<IDeviceConnection> devices = _deviceRepository.Get(d => d is TcpDeviceConnection);

            foreach (IDeviceConnection device in devices)
            {
                device.Close();
            }
        }  
    }
}

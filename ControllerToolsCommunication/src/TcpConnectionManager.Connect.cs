using ControllerTools.Common;
using ControllerTools.Common.Device;

using System;
using System.Net;
using System.Net.Sockets;

namespace ControllerTools.Communication
{
    public partial class TcpConnectionManager
    {
        /// <summary>
        /// Milliseconds between two polls of a connection's receiver.
        /// </summary>
        public const int ReceivePollingInterval = 5;

        /// <summary>
        /// Opens a TCP connection to the address and port given, starts its receiver and adds it
        /// to the repository. Returns null when the connection cannot be opened.
        /// </summary>
        public IDeviceConnection Connect(ConnectionParameters parameters)
        {
            TcpConnectionParameters tcpParameters = parameters as TcpConnectionParameters;
            if (tcpParameters == null)
            {
                throw new ArgumentException("Expected instance of TcpConnectionParameters", "parameters");
            }

            var connection = new TcpDeviceConnection(
                new PelsalixSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
                new ThreadExecutionModel(ReceivePollingInterval),
                IPAddress.Parse(tcpParameters.IpAddress),
                tcpParameters.Port);

            if (!connection.Open())
            {
                return null;
            }

            // The connection timeout counts from the connect, as for a connection the enumerator makes.
            connection.LastReceived = DateTime.Now;
            connection.StartReceiver();
            lock (_lock)
            {
                _deviceRepository.Add(connection);
            }

            return connection;
        }
    }
}

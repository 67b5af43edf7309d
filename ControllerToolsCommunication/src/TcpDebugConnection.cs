/*
 * Adds nothing to TcpDeviceConnection: its constructor hands socket, execution model, address and
 * port to the base unchanged.
 */
using System.Net;
using ControllerTools.Common;

namespace ControllerTools.Communication
{
    public class TcpDebugConnection : TcpDeviceConnection
    {
        public TcpDebugConnection(ISocket socket, IExecutionModel poller, IPAddress ip, int port) : 
            base(socket, poller, ip, port)
        {
        }
    }
}

/*
 * Adds nothing to SlaveDeviceConnection; the type lets TcpDeviceEnumerator.CheckTimeouts pick out
 * sub-devices behind TCP hosts.
 */
using ControllerTools.Common;

namespace ControllerTools.Communication
{
    public class TcpSlaveDeviceConnection : SlaveDeviceConnection
    {
        public TcpSlaveDeviceConnection(IDeviceConnection masterConnection, byte slaveAddress) : base(masterConnection, slaveAddress)
        {
        }
    }
}

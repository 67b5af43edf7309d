/*
 * Extends the start parameters with the execution model that TcpConnectionManager.Start points at
 * its polling method.
 */
using ControllerTools.Common;
namespace ControllerTools.Communication
{
    public class TcpConnectionManagerInitParameters : ConnectionManagerInitParameters
    {
        public IExecutionModel DevicePollingExecutionModel
        {
            get;
            set;
        }
    }
}

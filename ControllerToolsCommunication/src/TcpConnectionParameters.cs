using ControllerTools.Common.Parameters;

using System;

using ControllerTools.Common;
using ControllerTools.Common.Device;

namespace ControllerTools.Communication
{
    public class TcpConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// IP Address of the TCP device
        /// </summary>
        public string IpAddress
        {
            get;
            set;
        }

        /// <summary>
        /// TCP port of the device, up to 65535.
        /// </summary>
        public Int32 Port;
    }
}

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
        /// Int16 holds ports only up to 32767.
        /// </summary>
        public Int16 Port;
    }
}

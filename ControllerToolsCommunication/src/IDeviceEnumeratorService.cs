/*
 * Discovers device connections, either on request or by an enumeration with a timeout that reports
 * through the completion event.
 */
using System.Collections.Generic;

namespace ControllerTools.Communication {
	public interface IDeviceEnumeratorService {
		IList<IDeviceConnection> GetConnectedDevices();

		event EnumerationCompleted EnumerationCompleted;

		IList<IDeviceConnection> DiscoveredDevices { get; }

		int ConnectionTimeout { get; set; }

		bool StartEnumeration();

		bool StartEnumeration(int timeout);

		void BindToConnection(IDeviceConnection connection);
	}
}

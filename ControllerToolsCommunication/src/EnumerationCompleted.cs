/*
 * Callback giving an enumerator service the device connections it discovered.
 */
using System.Collections.Generic;

namespace ControllerTools.Communication {
	public delegate void EnumerationCompleted(IDeviceEnumeratorService enumerator, IList<IDeviceConnection> discoveredDevices);
}

/*
 * Callback for a slave device found behind a parent connection.
 */
namespace ControllerTools.Communication {
	public delegate void SlaveDiscoveredEventHandler(IDeviceConnection parentDevice, SlaveDiscoveredEventArgs e);
}

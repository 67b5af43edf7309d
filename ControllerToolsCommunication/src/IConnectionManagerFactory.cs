/*
 * Returns the connection manager that handles a given transport kind.
 */
namespace ControllerTools.Communication {
	public interface IConnectionManagerFactory {
		IDeviceConnectionManager GetConnectionManager(ConnectionType connectionType);
	}
}

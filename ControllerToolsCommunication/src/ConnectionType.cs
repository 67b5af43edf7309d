/*
 * Kinds of transport used to choose a connection manager from the factory.
 */
namespace ControllerTools.Communication {
	public enum ConnectionType {
		Ftdi					= 0
		, J1939					= 1
		, Tcp					= 2
		, Bluetooth				= 3
	}
}

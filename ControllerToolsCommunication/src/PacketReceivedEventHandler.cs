/*
 * Callback for a received packet, passing the connection it arrived on.
 */
namespace ControllerTools.Communication {
	public delegate void PacketReceivedEventHandler(IDeviceConnection device, PacketReceivedEventArgs e);
}

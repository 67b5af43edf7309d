/*
 * Callback for debug text, passing the connection that raised it.
 */
namespace ControllerTools.Communication {
	public delegate void DebugMessageReceivedEventHandler(IDeviceConnection device, DebugMessageReceivedEventArgs e);
}

/*
 * Lists which connection kinds are on: USB by default, J1939 off, Wifi unset.
 */
namespace ControllerTools.Common.Configuration
{
	public class ConnectionsConfiguration
	{
		public ConnectionsConfiguration()
		{
			EnableUsb = true;
		}

		public bool EnableUsb { get; set; }

		public bool EnableJ1939 { get; set; }

		public WifiConnectionSettings Wifi { get; set; }
	}
}

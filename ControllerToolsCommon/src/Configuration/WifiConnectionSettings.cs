/*
 * Wifi options: an on/off flag plus address and access point text.
 */
namespace ControllerTools.Common.Configuration
{
	public class WifiConnectionSettings
	{
		public bool Enabled { get; set; }

		public string Address { get; set; }

		public string AccessPoint { get; set; }
	}
}

namespace ControllerTools.Common.Configuration
{
	/// <summary>
	/// Define custom names for connected controllers, based on the hardware revision number
	/// </summary>
	public class DeviceNameMapping
	{
		/// <summary>
		/// Custom name to display for the controller
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Hardware revision of the controller
		/// </summary>
		public byte HardwareRevision { get; set; }
	}
}

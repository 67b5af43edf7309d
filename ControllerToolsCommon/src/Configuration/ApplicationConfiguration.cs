namespace ControllerTools.Common.Configuration
{
	using LiveData;
	using Parameters;
	using System.Collections.Generic;
	using System.Drawing;
	using DataLogging;

	/// <summary>
	/// Defines the set of data pages and the parameters included on each data page.
	/// </summary>
	public class ApplicationConfiguration
	{
		/// <summary>
		/// DataLogging, DeviceMappings and the images are not created here and stay null until a
		/// parser sets them.
		/// </summary>
		public ApplicationConfiguration()
		{
			MetaData = new ConfigurationMetaData();
			Parameters = new List<ParameterCategory>();
			DataPages = new List<DataPage>();
			// A fresh ConnectionsConfiguration has USB enabled, so a file without connection
			// settings still allows USB.
			ConnectionSettings = new ConnectionsConfiguration();
		}

		/// <summary>
		/// The text placed on the top window bar
		/// </summary>
		public string WindowTitle { get; set; }

		public ConfigurationMetaData MetaData { get; set; }

		public IList<ParameterCategory> Parameters { get; set; }

		/// <summary>
		/// Sets/Gets the list of Pages of data points to display in live data
		/// </summary>
		public IList<DataPage> DataPages { get; set; }

		/// <summary>
		/// Unlike DataPages, this list is not created in the constructor, so it is null unless set.
		/// </summary>
		public IList<DataLoggingId> DataLogging { get; set; }

		public int CommDeviceID { get; set; }

		public Image Logo { get; set; }

		public Color LogoBackColor { get; set; }

		public string TaskbarIconName { get; set; }

		public Icon TaskbarIcon { get; set; }

		public IList<DeviceNameMapping> DeviceMappings { get; set; }

		public ConnectionsConfiguration ConnectionSettings { get; set; }

		public bool EnableLiveData { get; set; }

		public bool EnableMessagesWindow { get; set; }

		public bool EnableParameters { get; set; }

		public bool EnableReprogramming { get; set; }

		public bool EnableDateTime { get; set; }

		public bool EnableFiles { get; set; }

		public bool EnableDataLogging { get; set; }

		public bool EnableControllerDiagnostics { get; set; }

		/// <summary>
		/// When false, the service reports that the user cannot switch to another configuration.
		/// </summary>
		public bool EnableMultipleConfigurations { get; set; }
	}
}

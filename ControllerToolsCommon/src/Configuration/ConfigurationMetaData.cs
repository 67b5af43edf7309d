namespace ControllerTools.Common.Configuration
{
	using System;

	/// <summary>
	/// Identifying metadata about a configuration file.
	/// </summary>
	public class ConfigurationMetaData
	{
		/// <summary>
		/// GUID identifying the configuration file
		/// </summary>
		public Guid? Id { get; set; }

		/// <summary>
		/// Human readable  configuration file name
		/// </summary>
		public string Name {get;set;}

		/// <summary>
		/// Date and time the file was created
		/// </summary>
		public DateTime? Generated {get;set;}

		/// <summary>
		/// Version number of the file ot support major file format changes
		/// </summary>
		public int? Version {get;set;}

		/// <summary>
		/// Each Has check lets callers tell an attribute that was absent from the file apart from a
		/// default value.
		/// </summary>
		public bool HasVersion()
		{
			return Version.HasValue;
		}

		public bool HasName()
		{
			// An empty string counts as a name; only null means absent.
			return Name != null;
		}

		public bool HasGeneratedTimestamp()
		{
			return Generated.HasValue;
		}
	}
}

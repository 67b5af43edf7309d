namespace ControllerTools.Common.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using DataLogging;
	using LiveData;
	using NLog;
	using Parameters;

	/// <summary>
	/// Serves configuration values from the parser's last parsed result; most getters read it
	/// without checking that a load happened.
	/// </summary>
	public class FileConfigurationService : IApplicationConfigurationService
	{
		/// <summary>
		/// Set only after Parse returns without throwing, so a failed load leaves GetConfiguration
		/// throwing.
		/// </summary>
		private bool _loadAttempted;

		protected IConfigurationParser Parser { get; private set; }

		/// <summary>
		/// Initializes the service, making the configuration source available
		/// </summary>
		/// <param name="parser">The parser used to parse the source configuration input - such as an xml file loaded from disk</param>
		public FileConfigurationService(IConfigurationParser parser)
		{
			Parser = parser;
		}

		/// <summary>
		/// Nothing to prepare; loading happens in LoadConfiguration.
		/// </summary>
		public bool Initialize()
		{
			return true;
		}

		/// <summary>
		/// Determines if the requested configuration will support the connection to a live controller
		/// </summary>
		/// <returns>True if the live data control should be available</returns>
		public bool GetEnableLiveData()
		{
			return Parser.ParsedConfiguration.EnableLiveData;
		}

		public Image GetLogo()
		{
			return Parser.ParsedConfiguration.Logo;
		}

		public bool GetEnableChangeConfiguration()
		{ 
			return Parser.ParsedConfiguration.EnableMultipleConfigurations;
		}

		public ApplicationConfiguration GetConfiguration()
		{
			// Only this getter enforces that LoadConfiguration has succeeded first.
			if (_loadAttempted)
				return Parser.ParsedConfiguration;

			throw new ControllerToolsException("Must attempt to load configuration before accessing it");
		}

		/// <summary>
		/// Parses an input source - an XML file defining a ControllerTools application version
		/// Source is expected to be a filename.
		/// </summary>
		/// <param name="arguments">First entry should be a string containing the fully pathed XML filename or document text to be loaded</param>
		public bool LoadConfiguration(params object[] arguments)
		{
			// Only the first argument is used; any extra arguments are ignored.
			if (arguments.Length >= 1)
			{
				try
				{
					Parser.Parse(arguments[0]);
				}
				catch (FileNotFoundException)
				{
					// File-not-found is rethrown without logging, leaving it to the caller to
					// report.
					throw;
				}
				catch (Exception ex)
				{
					// Other parse failures are logged at debug level and then rethrown with their
					// stack intact.
					Log.Debug(ex, "Generic exception");
					throw;
				}

				_loadAttempted = true;

				return true;
			}

			// An empty argument array is rejected rather than parsed.
			throw new ArgumentException("Expected more arguments - [0] should be filename", "arguments");
		}

		public string GetConfigurationDescription()
		{
			// Null when the root element has no name attribute.
			return Parser.ParsedConfiguration.MetaData.Name;
		}

		public string GetWindowTitle()
		{
			return Parser.ParsedConfiguration.WindowTitle;
		}

		public string GetTaskbarIconName()
		{
			return Parser.ParsedConfiguration.TaskbarIconName;
		}

		public Icon GetTaskbarIcon()
		{
			return Parser.ParsedConfiguration.TaskbarIcon;
		}

		/// <summary>
		/// Returns null, meaning no filter, so every parameter is shown.
		/// </summary>
		public IEnumerable<ControllerParameterDescriptor> GetParametersList()
		{
			//implies all parameters are to be displayed
			return null;
		}

		public IEnumerable<ParameterCategory> GetParameterCategoriesList()
		{
			//implies all parameters are to be displayed
			return null;
		}

		public IEnumerable<DataPage> GetDataPagesList()
		{
			return Parser.ParsedConfiguration.DataPages;
		}

		public IEnumerable<DataLoggingId> GetDataLoggingList()
		{
			// May be null because the configuration does not create this list by default.
			return Parser.ParsedConfiguration.DataLogging;
		}

		public bool GetEnableDateTime()
		{
			return Parser.ParsedConfiguration.EnableDateTime;
		}

		public bool GetEnableReprogramming()
		{
			return Parser.ParsedConfiguration.EnableReprogramming;
		}

		public bool GetEnableParameters()
		{
			return Parser.ParsedConfiguration.EnableParameters;
		}

		public bool GetEnableMessages()
		{
			return Parser.ParsedConfiguration.EnableMessagesWindow;
		}

		public bool GetEnableFiles()
		{
			return Parser.ParsedConfiguration.EnableFiles;
		}

		public bool GetEnableDataLogging()
		{ 
			return Parser.ParsedConfiguration.EnableDataLogging;
		}

		public bool GetEnableControllerDiagnostics()
		{
			return Parser.ParsedConfiguration.EnableControllerDiagnostics;
		}

		private static readonly Logger Log = LogManager.GetLogger("FileConfigurationService");
	}
}

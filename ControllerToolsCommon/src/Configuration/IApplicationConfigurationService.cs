/*
 * Declares two contracts: one serves an application's settings (window title, taskbar icon, logo,
 * the parameter, category, data page and logging lists, and feature switches), the other turns an
 * untyped source into an ApplicationConfiguration, read afterwards through ParsedConfiguration.
 */
using ControllerTools.Common.LiveData;
using ControllerTools.Common.Parameters;
using ControllerTools.DataLogging;
using System.Collections.Generic;
using System.Drawing;

namespace ControllerTools.Common.Configuration
{
	public interface IApplicationConfigurationService
	{
		bool Initialize();
		/// <summary>
		/// Arguments are untyped and variadic, so their count and meaning are left to each
		/// implementation.
		/// </summary>
		bool LoadConfiguration(params object[] arguments);
		string GetConfigurationDescription();

		string GetTaskbarIconName();
		Icon GetTaskbarIcon();
		string GetWindowTitle();
		IEnumerable<ControllerParameterDescriptor> GetParametersList();
		IEnumerable<ParameterCategory> GetParameterCategoriesList();
		IEnumerable<DataPage> GetDataPagesList();
		IEnumerable<DataLoggingId> GetDataLoggingList();
		/// <summary>
		/// Each GetEnable member reports one feature as a bool.
		/// </summary>
		bool GetEnableParameters();
		bool GetEnableReprogramming();
		bool GetEnableMessages();
		bool GetEnableDateTime();
		bool GetEnableLiveData();
		bool GetEnableFiles();
		bool GetEnableDataLogging();
		bool GetEnableControllerDiagnostics();
		bool GetEnableChangeConfiguration();
		ApplicationConfiguration GetConfiguration();
		Image GetLogo();
	}

	public interface IConfigurationParser
	{
		ApplicationConfiguration ParsedConfiguration { get; }

		bool Parse( object source );
	}
}

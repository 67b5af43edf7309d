/*
 * Event data holding a newly discovered slave connection, stored through its IDeviceConnection
 * interface.
 */
using System;

namespace ControllerTools.Communication
{
	public class SlaveDiscoveredEventArgs : EventArgs
	{
		public readonly IDeviceConnection SlaveConnection;

		public SlaveDiscoveredEventArgs(SlaveDeviceConnection connection)
		{
			SlaveConnection = connection;
		}
	}
}

/*
 * Contract for an enumerator that can be started and stopped, whose device fetch and completion
 * steps are supplied as delegates.
 */
using System;
using System.Collections.Generic;

namespace ControllerTools.Communication {
	public interface IBackgroundDeviceEnumerator {
		Func<IList<IDeviceConnection>> GetConnectedDevices { get; set; }

		Func<IList<IDeviceConnection>, bool> GetConnectedDevicesCompleted { get; set; }

		void Start();

		void Stop();
	}
}

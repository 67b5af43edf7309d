/*
 * Manages one transport: start and stop it, enumerate its devices, and connect using the given
 * parameters.
 */
using ControllerTools.Common.Device;

namespace ControllerTools.Communication {
	public interface IDeviceConnectionManager {
		IDeviceEnumeratorService Enumerator { get; }

		IDeviceConnection Connect(ConnectionParameters parameters);

		void Start(ConnectionManagerInitParameters parameters);

		void Stop();
	}
}

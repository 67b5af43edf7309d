/*
 * Holds device connections, with add, remove and clear, lookup by bus address, and filtering by a
 * predicate the caller supplies.
 */
using System.Collections.Generic;

namespace ControllerTools.Communication {
	public interface IDeviceRepository {
		IEnumerable<IDeviceConnection> Connections { get; }
		void Add(IDeviceConnection connection);

		void Remove(IDeviceConnection connection);

		void Clear();

		int Count();

		IList<IDeviceConnection> GetAllConnections();

		IDeviceConnection GetByAddress(byte address);

		IList<IDeviceConnection> Get(System.Func<IDeviceConnection, bool> predicate);
	}
}

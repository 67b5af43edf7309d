/*
 * Keeps connections in one list that every member locks, so enumerators and the program may add,
 * remove and query from different threads. Reads return lists built under the lock, so a caller
 * can iterate them while others change the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControllerTools.Communication;

namespace ControllerToolsExample
{
    /// <summary>
    /// The connections the enumerators find, handed in to them by the caller; a connection is
    /// kept once however often it is added.
    /// </summary>
    public class DeviceRepository : IDeviceRepository
    {
        private readonly List<IDeviceConnection> _connections = new List<IDeviceConnection>();

        /// <summary>
        /// Each read of Connections takes a new snapshot.
        /// </summary>
        public IEnumerable<IDeviceConnection> Connections => GetAllConnections();

        public void Add(IDeviceConnection connection)
        {
            lock (_connections)
            {
                // Contains compares by Equals, so whether a connection counts as a duplicate
                // depends on the connection's own equality.
                if (!_connections.Contains(connection))
                {
                    _connections.Add(connection);
                }
            }
        }

        public void Remove(IDeviceConnection connection)
        {
            lock (_connections)
            {
                _connections.Remove(connection);
            }
        }

        public void Clear()
        {
            lock (_connections)
            {
                _connections.Clear();
            }
        }

        public int Count()
        {
            lock (_connections)
            {
                return _connections.Count;
            }
        }

        public IList<IDeviceConnection> GetAllConnections()
        {
            return Get(c => true);
        }

        public IDeviceConnection GetByAddress(byte address)
        {
            // Gives the first match in the order added, or null when no connection has that
            // address.
            return Get(c => c.Address == address).FirstOrDefault();
        }

        public IList<IDeviceConnection> Get(Func<IDeviceConnection, bool> predicate)
        {
            lock (_connections)
            {
                return _connections.Where(predicate).ToList();
            }
        }
    }
}

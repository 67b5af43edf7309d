/*
 * Tracks registered device names and the bus address each one resolves to. Add registers a name
 * with no address, and Update sets an address, adding the name if it is new. ClearMappings forgets
 * every address but keeps the names, and GetUnresolvedDevices lists the names still lacking one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControllerTools.Common.Device
{
    public class DeviceResolutionService
    {
        private IDictionary<string, byte?> mappings;

        public DeviceResolutionService()
        {
            mappings = new Dictionary<string, byte?>();
        }

        public void Add(string deviceName)
        {
            mappings[deviceName] = null;
        }

        public void ClearMappings()
        {
            // Names survive the reset, and each is written back with a null address into a fresh
            // dictionary.
            var oldMappings = mappings;

            mappings = new Dictionary<string, byte?>();

            foreach (var key in oldMappings.Keys)
            {
                mappings[key] = null;
            }
        }

        public void Update(string deviceName, byte address)
        {
            mappings[deviceName] = address;
        }

        public List<string> GetUnresolvedDevices()
        {
            return 
                (from keyValuePair in mappings 
                where keyValuePair.Value == null 
                select keyValuePair.Key).ToList();
        }

        public bool IsRegisteredDevice(string name)
        {
            return mappings.ContainsKey(name);
        }

        public bool Resolve(string deviceName, out byte address)
        {
            foreach (var pair in mappings)
            {
                // Matching here ignores case, unlike IsRegisteredDevice, whose default dictionary
                // lookup is case-sensitive. A registered but unresolved name returns false with
                // address 0.
                if (pair.Key.ToLowerInvariant() == deviceName.ToLowerInvariant() && pair.Value != null)
                {
                    address = (byte)pair.Value;
                    return true;
                }
            }

            address = 0;
            return false;
        }
    }
}

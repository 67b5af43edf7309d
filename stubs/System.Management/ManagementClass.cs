// Stand-in for WMI (System.Management, which Mono does not implement): only the members the J1939
// transport calls. The one class it answers for, Win32_PnPEntity, lists this machine's USB devices
// from /sys/bus/usb/devices as "USB\VID_vvvv&PID_pppp\serial".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string deviceId)
        {
            _properties["DeviceID"] = deviceId;
        }

        /// <summary>
        /// Only DeviceID exists. Any other name throws KeyNotFoundException here, unlike WMI, which
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
        {
            _objects = objects.ToList();
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementClass
    {
        private const string UsbDevicesFolder = "/sys/bus/usb/devices";

        private readonly string _className;

        public ManagementClass(string path)
        {
            _className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (_className != "Win32_PnPEntity")
            {
                throw new NotSupportedException("Only Win32_PnPEntity is listed: " + _className);
            }

            var devices = Directory.Exists(UsbDevicesFolder) ? new DirectoryInfo(UsbDevicesFolder).GetDirectories() : new DirectoryInfo[0];
            return new ManagementObjectCollection(devices
                .Where(d => File.Exists(Path.Combine(d.FullName, "idVendor")) && File.Exists(Path.Combine(d.FullName, "idProduct")))
                .Select(d => new ManagementBaseObject(string.Format("USB\\VID_{0}&PID_{1}\\{2}",
                    Read(d, "idVendor").ToUpperInvariant(), Read(d, "idProduct").ToUpperInvariant(),
                    File.Exists(Path.Combine(d.FullName, "serial")) ? Read(d, "serial") : d.Name))));
        }

        private static string Read(DirectoryInfo device, string file)
        {
            return File.ReadAllText(Path.Combine(device.FullName, file)).Trim();
        }
    }
}

using System;
using System.Linq;
using System.Text;

namespace ControllerTools.Common.Device
{
	/// <summary>
	/// Holds identity fields for one controller.
	/// </summary>
	public class PelsalixController
	{
		public uint? HardwarePartNumber { get; set; }
		public uint? SoftwarePartNumber { get; set; }
		public uint? SoftwareVersion { get; set; }
		public string SerialNumber { get; set; }
		public byte SlaveAddress { get; set; }

		public byte[] DeviceName { get; set; }

		private uint? _hardwareRevision;

		public uint? HardwareRevision
		{
			get 
			{
                if (!_hardwareRevision.HasValue)
				    return null;
				// Only the low byte is returned, so 0x00000305 gives 5, and the upper bytes feed
				// AccessoryFlags. When unset this returns null.
				return Convert.ToUInt32(BitConverter.GetBytes((uint) _hardwareRevision)[0]);
			} 

			set
			{
				this._hardwareRevision = value;
			}
		}


		public AccessoryFlags AccessoryFlags
		{
			get
			{
				if (!_hardwareRevision.HasValue)
				{
					return AccessoryFlags.None;
				}

				// Bits 8-31 are shifted down, so 0x00000305 gives flags 3.
				var flags = (0xFFFFFF00 & ((uint)_hardwareRevision)) >> AccessoryFlagsStart;
				return (AccessoryFlags)flags;
			}
		}

		public uint? PlatformId { get; set; }

		/// <summary>
		/// Returns true if the pelsalix object contains the hardware revision number, else returns false
		/// </summary>
		public bool IsHardwareRevisionAvailable()
		{
			return (HardwareRevision != null);
		}

		public bool IsDeviceNameSet()
		{
			if (IsDeviceNameAvailable())
			{
				// A name made entirely of 0xFF bytes counts as unset.
				return !DeviceName.All(b => b == 0xFF);
			}

			return false;
		}

		public bool IsDeviceNameAvailable()
		{
			return (DeviceName != null);
		}

		public bool IsSerialNumberAvailable()
		{
			return (!String.IsNullOrEmpty(SerialNumber) && SerialNumber[0] != 0xFF);
		}

		public string ExtractDeviceName()
		{
			if (IsDeviceNameAvailable() && IsDeviceNameSet())
			{
				int iteration = 0;
				// The name ends at the first 0x00 byte, or after the full array if none is found.
				while (iteration < DeviceName.Length && DeviceName[iteration] != 0x00)
				{
					++iteration;
				}

				// using UTF is OK here, because device names should only contain ASCII characters
				return Encoding.UTF8.GetString(DeviceName, 0, iteration);
			}

			return String.Empty;
		}


		const int AccessoryFlagsStart = 8;
	}
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using ControllerTools.Common;
using ControllerTools.Common.Device;
using FTD2XX_NET;
using NLog;

namespace ControllerTools.Communication
{
	/// <summary>
	/// Implements a device manager for FTDI devices.
	/// This class will find and provision all FTDI devices that
	/// match the requested product ID and description.
	/// </summary>
	public class FtdiDeviceEnumerator : IDeviceEnumeratorService
	{
		public const int DefaultTimeout = 1000;
		public const int DefaultConnectionTimeout = 10000;
		private static readonly Logger Log = LogManager.GetLogger("FtdiDeviceEnumerator");
		private readonly IDeviceRepository _deviceRepository;
		private IList<IDeviceConnection> _discoveredDevices;
		private BackgroundWorker _deviceEnumeratorWorker;
		private IDeviceConnection _boundDevice;

		/// <summary>
		/// Raised when the enumeration operation completes.
		/// </summary>
		public event EnumerationCompleted EnumerationCompleted;

		/// <summary>
		/// Creates an instance of the device manager object without binding to a specific device.
		/// </summary>
		/// <param name="deviceRepository">The ongoing list of connections.</param>
		public FtdiDeviceEnumerator(IDeviceRepository deviceRepository)
		{
			_deviceRepository = deviceRepository;
			_boundDevice = null;
			ConnectionTimeout = DefaultConnectionTimeout;
			_discoveredDevices = new List<IDeviceConnection>();
		}

		/// <summary>
		/// The list of the most recent cycle of discovered devices.
		/// </summary>
		public IList<IDeviceConnection> DiscoveredDevices
		{
			get { return _discoveredDevices; }
		}

		/// <summary>
		/// The number of milliseconds to consider a connection as timed out.
		/// </summary>
		public int ConnectionTimeout { get; set; }

		/// <summary>
		/// Executes a scan for connected devices.
		/// The scan is asynchronous and will complete in the specified time.
		/// </summary>
		/// <returns>Indicates if the scan is executing or not.</returns>
		public bool StartEnumeration()
		{
			return StartEnumeration(DefaultTimeout);
		}

		/// <summary>
		/// Executes a scan for connected devices.
		/// The scan is asynchronous and will complete in the specified time.
		/// </summary>
		/// <param name="timeout">Timeout in milliseconds for the enumeration operation to complete.</param>
		/// <returns>Indicates if the scan is executing or not.</returns>
		public bool StartEnumeration(int timeout)
		{
			// The worker is created on the first call and reused, so its handlers are attached
			// only once and completion fires once per scan.
			if (_deviceEnumeratorWorker == null)
			{
				_deviceEnumeratorWorker = new BackgroundWorker();
				_deviceEnumeratorWorker.DoWork += _deviceEnumerator_DoWork;
				_deviceEnumeratorWorker.RunWorkerCompleted += DeviceEnumeratorOnRunWorkerCompleted;
			}
      
			// A scan already in progress counts as started; the new timeout does not apply to it.
			if (_deviceEnumeratorWorker.IsBusy)
			{
				return true;
			}
			try
			{
				_deviceEnumeratorWorker.RunWorkerAsync(timeout);
			}
			catch (InvalidOperationException e)
			{
				Log.Error(e, "Unable to run the device enumerator");
			}
			return true;
		}

		/// <summary>
		/// Binds the enumerator to a specific device.
		/// If a device is already bound prior to this call, it will be overwritten.
		/// </summary>
		/// <param name="connection"></param>
		public void BindToConnection(IDeviceConnection connection)
		{
			_boundDevice = connection;
		}

		/// <summary>
		/// The worker result only decides whether the repository is updated. The devices added come
		/// from _discoveredDevices, which the packet handlers fill. With a bound device, only that
		/// one is added.
		/// </summary>
		private void DeviceEnumeratorOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
		{
			Log.Trace(MethodBase.GetCurrentMethod().Name);
			// A failed scan has no result to read; it updates nothing and is logged.
			if (runWorkerCompletedEventArgs.Error != null)
			{
				Log.Error(runWorkerCompletedEventArgs.Error, "Device enumeration failed");
			}
			var devices = runWorkerCompletedEventArgs.Error == null ? runWorkerCompletedEventArgs.Result as IList<IDeviceConnection> : null;
			if (devices != null)
			{
				// The receiver threads add to the list, so it is read under its lock.
				lock (_discoveredDevices)
				{
					foreach (var device in _discoveredDevices)
					{
						if (_boundDevice == null || _boundDevice == device)
						{
							_deviceRepository.Add(device);
						}
					}
				}
			}
			if (_discoveredDevices != null)
			{
				if (EnumerationCompleted != null)
				{
					EnumerationCompleted(this, _discoveredDevices);
				}
			}
		}

		private void _deviceEnumerator_DoWork(object sender, DoWorkEventArgs e)
		{
			// A missing argument, or one that cannot be converted to int, falls back to
			// DefaultTimeout.
			var timeout = DefaultTimeout;
			if (e != null)
			{
				try
				{
					timeout = Convert.ToInt32(e.Argument);                    
				}
				catch
				{
					timeout = DefaultTimeout;
				}
			}
			e.Result = GetConnectedDevices(timeout);           
		}

		public IList<IDeviceConnection> GetConnectedDevices()
		{
			return GetConnectedDevices(DefaultTimeout);
		}
    
		/// <summary>
		/// Gets a list of the FTDI devices that match the Product ID and Product Name.
		/// </summary>
		/// <returns>
		/// The list of discovered devices.
		/// The list will be empty if no devices are found.
		/// </returns>
		public IList<IDeviceConnection> GetConnectedDevices(int timeout)
		{
			var ftdiDevice = new FTDI();
			var newList = new List<IDeviceConnection>();
			uint deviceCount = 0;
			FTDI.FT_STATUS ftStatus = ftdiDevice.GetNumberOfDevices(ref deviceCount);
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				Log.Info("GetNumberOfDevices failed with status {0}", ftStatus.ToString());
				// An unreadable device count returns at once, skipping the wait and the purge.
				return newList;
			}
			Log.Debug("deviceCount = {0}", deviceCount);
			if (deviceCount != 0)
			{
				// Allocate storage for device info list
				FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[deviceCount];
				ftStatus = ftdiDevice.GetDeviceList(deviceList);
				if (ftStatus == FTDI.FT_STATUS.FT_OK)
				{
					foreach (FTDI.FT_DEVICE_INFO_NODE node in deviceList)
					{
						var matchingNumber = node.SerialNumber;
						// Reuses a repository connection whose adapter reports the same serial
						// number. A connection whose serial read fails never matches.
						var existing = _deviceRepository.Get(c =>
							{
								var ftdiConnection = c as UsbDeviceConnection;
								if (ftdiConnection != null)
								{
									string number;
									var getSerialResult = ftdiConnection.Ftdi.GetSerialNumber(out number);
									if (getSerialResult == FTDI.FT_STATUS.FT_OK)
									{
										return number == matchingNumber;
									}
								}
								return false;
							});
						var instance = existing.FirstOrDefault() as UsbDeviceConnection;
						if (instance == null)
						{
							// New connections get both handlers. Any reply then marks them
							// discovered, and unrouted replies create sub-device connections.
							instance = new UsbDeviceConnection(new FTDI());
							instance.PacketReceived += FtdiDeviceEnumerator_PacketReceived;
							instance.UnroutedPacketReceived += UnroutedPacketReceived;
						}
            
						if (!instance.Ftdi.IsOpen)
						{
							// While a device is bound, closed adapters are not opened.
							if (_boundDevice == null)
							{
								if (instance.Open(node.SerialNumber))
								{
									Log.Debug("instance.Open completed");
									instance.StartReceiver();
									newList.Add(instance);
								}
								else
								{                              
									Log.Error("instance.Open failed - {0}", instance.LastStatus);
								}
							}
						}
						else
						{
							if (_boundDevice == null)
							{
								newList.Add(instance);
							}
							else
							{
								if (_boundDevice == instance)
								{
									newList.Add(instance);
								}
								else
								{
									//this is an unbound device, so close it.
									Log.Debug("Closing unbound device.");
									// While a device is bound, any other open adapter is closed
									// and removed from the repository.
									instance.Close();
									_deviceRepository.Remove(instance);
								}
							}
						}
						if (instance.Ftdi.IsOpen)
						{
							//query for any slave devices
							instance.LockBus();
							var request = new Packet(PacketType.DeviceInfoRequest);
							request.InitializeHeader();
							request.Append((byte)1);
							request.UpdateLength();
							var portion = request.GetCompletePortion();
							// The CRC is computed over the array from index 0, so the complete
							// packet must start at offset 0.
							if (portion.Offset != 0)
							{
								throw new Exception("Buffer not aligned properly");
							}
							var buffer = portion.Array;
							// The CRC is seeded with 0xffffffff over the header and payload, then
							// appended after them.
							uint crc = 0xffffffff;
							crc = crc32.calculate_crc32(crc, ref buffer, 0, portion.Count);
							request.Append(crc);
							instance.Send(request);
							Log.Debug("DeviceEnumerator - waiting for any slave devices to respond, then completing");
						}
					}
				}
				else
				{
					Log.Error("Failed to retrieve the FTDI device list with status code {0}", ftStatus.ToString());
				}
			}
			//give the devices time to respond
			Thread.Sleep(timeout);
			// Adapters opened by this scan that did not answer are closed again, so a later scan
			// can open them.
			lock (_discoveredDevices)
			{
				foreach (var opened in newList.Where(c => !_discoveredDevices.Contains(c) && !_deviceRepository.GetAllConnections().Contains(c)))
				{
					opened.Dispose();
				}
			}
			//purge timed-out connections
			var connections = _deviceRepository
				.Get(c => c is UsbSlaveDeviceConnection || c is UsbDeviceConnection)
				.ToList();
			// Anything whose LastReceived is older than ConnectionTimeout has timed out. With
			// 10000 ms, a device last heard 12 s ago is dropped. Timed-out masters are only
			// collected here, so their sub-devices can go first.
			var masters = new List<IDeviceConnection>();
			foreach (var connection in connections)
			{
				if (connection.LastReceived.AddMilliseconds(ConnectionTimeout) < DateTime.Now)
				{
					if (connection is UsbDeviceConnection)
					{
						masters.Add(connection);
					}
					else
					{
						RemoveSlaveFromRepository(connection as SlaveDeviceConnection);
					}
				}
			}
			//remove any slaves of timed out masters
			var slaves = _deviceRepository
				.Get(c => c is UsbSlaveDeviceConnection)
				.ToList();
			foreach (var connection in slaves)
			{
				var slave = connection as SlaveDeviceConnection;
				// A sub-device is removed with its timed-out master, even if it answered recently
				// itself.
				if (masters.Contains(slave.MasterConnection))
				{
					RemoveSlaveFromRepository(slave);
				}
			}
			//remove timed out master connections
			foreach (var connection in masters)
			{
				// Masters are disposed last, after their sub-devices have unregistered their
				// filters from them.
				lock (_discoveredDevices)
				{
					_discoveredDevices.Remove(connection);
				}
				_deviceRepository.Remove(connection);
				connection.Dispose();
			}
			return _discoveredDevices;
		}

		private void RemoveSlaveFromRepository(SlaveDeviceConnection slave)
		{
			// Unregistering first stops the master from routing packets to the disposed
			// sub-device. A null master skips this step.
			if (slave.MasterConnection != null)
			{
				slave.MasterConnection.UnregisterFilter(slave.PacketFilter);
			}
			_deviceRepository.Remove(slave);
			lock (_discoveredDevices)
			{
				_discoveredDevices.Remove(slave);
			}
			slave.Dispose();
		}

		private void FtdiDeviceEnumerator_PacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
		{
			// Any packet marks its device as discovered; the check keeps duplicates out of the
			// list.
			lock (_discoveredDevices)
			{
				if (!_discoveredDevices.Contains(device))
				{
					_discoveredDevices.Add(device);
				}
			}
		}

		private void UnroutedPacketReceived(IDeviceConnection device, PacketReceivedEventArgs packetReceivedEventArgs)
		{
			Log.Debug(MethodBase.GetCurrentMethod().Name);
			var masterDevice = device as UsbDeviceConnection;
			if (masterDevice != null)
			{
				Log.Debug("Creating slave connection instance");
				var slaveConnection = masterDevice.CreateSlaveConnection(packetReceivedEventArgs.ReceivedPacket.Packet.SourceAddress);
				IDeviceConnection existingConnection = null;
				// A new slave instance is built for every unrouted packet. It is replaced by a
				// discovered sub-device of the same master with the same Address.
				lock (_discoveredDevices)
				{
					existingConnection = _discoveredDevices.FirstOrDefault(d => d.Address == slaveConnection.Address && (d as SlaveDeviceConnection)?.MasterConnection == masterDevice);
					if (existingConnection != null)
					{
						slaveConnection = existingConnection as SlaveDeviceConnection;
					}
					else
					{
						slaveConnection.LockBus();
						slaveConnection.StartReceiver();
						_discoveredDevices.Add(slaveConnection);
						// The filter makes the master route later packets from this source to the
						// sub-device instead of raising them as unrouted.
						masterDevice.RegisterFilter(slaveConnection.PacketFilter, slaveConnection);
					}
				}
				// The triggering packet is delivered too, so the first reply is not lost.
				slaveConnection.ReceivePacket(packetReceivedEventArgs.ReceivedPacket);
			}
		}
	}
}

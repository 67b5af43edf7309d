/*
 * Slave connection for the USB transport, built from a master connection and a slave address.
 */
namespace ControllerTools.Communication
{
	public class UsbSlaveDeviceConnection : SlaveDeviceConnection
	{
		public UsbSlaveDeviceConnection(IDeviceConnection masterConnection, byte slaveAddress)
			: base(masterConnection, slaveAddress)
		{
			
		}
	}
}

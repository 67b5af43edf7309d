/*
 * A connection to one controller reached through a shared J1939 adapter manager, identified by the
 * controller's J1939 address. Open must receive the J1939DeviceConnectionManager first; Send then
 * wraps a packet in an EF00 message to that address and writes it through the manager. Receiving
 * is pushed in: the manager calls ReceivePacket, which records the receive time, fills
 * ControllerInformation from device-info responses and raises the events. Raw byte send and read,
 * filters and a receiver of its own are not supported here.
 */
using System;
using System.Linq;
using ControllerTools.Common.Device;
using NLog;
using rp1210;

namespace ControllerTools.Communication
{
  public class J1939Connection : IDeviceConnection
  {
    private static readonly Logger Log = LogManager.GetLogger("J1939Connection");
    private static readonly Logger PacketLog = LogManager.GetLogger("J1939");
    /// <summary>
    /// Leading data byte that marks an EF00 message as carrying a packet; the manager drops EF00
    /// messages whose first byte differs.
    /// </summary>
    public const byte J1939PelsalixProprietaryMessageIdentifierByte = 0x0;
    private J1939DeviceConnectionManager _connectionManager;

    public DateTime LastReceived { get; set; }
    public PelsalixController ControllerInformation { get; set; }
    public byte Address { get; private set; }
    /// <summary>
    /// Send addresses every message to this value, which is simply Address.
    /// </summary>
    public byte DestinationAddress
    {
      get { return Address; }
    }

    public J1939Connection(byte controllerAddress)
    {
      ControllerInformation = new PelsalixController();
      Address = controllerAddress;
    }

    public void Dispose()
    {
      //nothing to do here
    }

    public event PacketReceivedEventHandler PacketReceived;
    public event DebugMessageReceivedEventHandler DebugMessageReceived;

    public bool Send(byte[] data)
    {
      return false;
    }

    public bool Read(byte[] data)
    {
      return false;
    }

    public bool Send(Packet data)
    {
      var buffer = data.GetCompletePortion();

      //the J1939 stack uses the first byte for PELSALIX packets
      var messageBuffer = new byte[buffer.Count + 1];
      // Example: a 10-byte packet becomes an 11-byte payload with this byte at index 0 and the
      // packet in indexes 1 to 10.
      messageBuffer[0] = J1939PelsalixProprietaryMessageIdentifierByte;
      Array.Copy(buffer.Array, buffer.Offset, messageBuffer, 1, buffer.Count);

      J1939Message message = new J1939Message();
      message.SourceAddress = (byte)J1939.ServiceToolSourceAddress;
      message.Priority = 6;
      message.DestinationAddress = DestinationAddress;
      message.dataLength = (ushort)messageBuffer.Length;
      message.data = messageBuffer;
      message.PGN = J1939.J1939Ef00MessagePgn;

      messageBuffer = RP121032.EncodeJ1939Message(message);
      bool ret = false;
      PacketLog.Debug("Sending packet {0}", data.ToString());
      // _connectionManager is set only by Open, so Open must have succeeded before any send.
      if (_connectionManager.Write(messageBuffer))
      {
        Log.Debug("J1939 Message sent successfully");
        ret = true;
      }
      else
      {
        Log.Error("J1939 message transmission failed");
      }

      return ret;
    }

    public void StartReceiver()
    {
      // The manager's receiver task delivers data through ReceivePacket instead.
      throw new NotSupportedException();
    }


    public bool Open(params object[] args)
    {
      if (args != null)
      {
        // Only the first argument is used; any other type makes Open return false, while a null
        // array throws.
        _connectionManager = args[0] as J1939DeviceConnectionManager;
        if (_connectionManager == null)
        {
          return false;
        }
      }
      else
      {
        throw new ArgumentNullException("args");
      }
      return true;
    }

    public void LockBus()
    {
    }

    public void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
    {
      throw new NotSupportedException();
    }

    public void UnregisterFilter(IPacketFilter filter)
    {
      throw new NotSupportedException();
    }

    public void ReceivePacket(ReceivedPacket packet)
    {
      if (packet.Received.HasValue)
      {
        // Packets without a receive timestamp leave LastReceived unchanged.
        LastReceived = packet.Received.Value;
      } 

      //Check for device info
      if (packet.Packet.Type == PacketType.DeviceInfoResponse)
      {
        // Device info received on this connection always records slave address 0.
        ControllerInformation.SlaveAddress = 0;
        ControllerInformation.SerialNumber = DeviceInfoUnpacker.GetSerialNumber(packet.Packet);
        ControllerInformation.SoftwarePartNumber = DeviceInfoUnpacker.GetSoftwarePartNumber(packet.Packet);
        ControllerInformation.SoftwareVersion = DeviceInfoUnpacker.GetSoftwareVersion(packet.Packet);
        ControllerInformation.DeviceName = DeviceInfoUnpacker.GetDeviceName(packet.Packet);
        ControllerInformation.HardwareRevision = DeviceInfoUnpacker.GetHardwareRevision(packet.Packet);
        ControllerInformation.PlatformId = DeviceInfoUnpacker.GetPlatformId(packet.Packet);
      }

      PacketLog.Debug("Packet Received: {0}", packet.Packet.ToString());

      if (packet.Packet.Type == PacketType.DebugMessage)
      {
        var message = DebugMessageUnpacker.GetMessage(packet.Packet);
        if (DebugMessageReceived != null)
        {
          DebugMessageReceived(this, new DebugMessageReceivedEventArgs(EventLogLevel.Debug, message));
        }
      }

      // PacketReceived fires for every packet, including the device-info and debug packets handled
      // above.
      if (PacketReceived != null)
      {
        PacketReceived(this, new PacketReceivedEventArgs(packet));
      }
    }

    public bool SupportsTerminal { get { return false; } }

    public string SerialPort { get { return null; } }


    public void Close()
    {
      //nothing to do here
    }
  }
}

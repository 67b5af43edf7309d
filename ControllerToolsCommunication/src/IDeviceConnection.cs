/*
 * Contract for a disposable link to one addressed controller. Callers open it, send raw bytes or
 * packets, and start the receiver. Received packets and debug text come back through events.
 */
using System;
using ControllerTools.Common.Device;

namespace ControllerTools.Communication {
	public interface IDeviceConnection : IDisposable	{
		event PacketReceivedEventHandler PacketReceived;

		event DebugMessageReceivedEventHandler DebugMessageReceived;

		DateTime LastReceived { get; set; }

		PelsalixController ControllerInformation { get; set; }

		byte Address { get; }
        void Close();
		bool Send(byte[] data);
		bool Read(byte[] data);
		bool Send(Packet data);

		void StartReceiver();

		bool SupportsTerminal { get; }

		string SerialPort { get; }

		bool Open(params object[] args);

        void LockBus();

		/// <summary>
		/// In the USB connection, a packet from another address goes to the ReceivePacket of the
		/// receiver whose filter accepts it.
		/// </summary>
		void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver);

		void UnregisterFilter(IPacketFilter filter);

		void ReceivePacket(ReceivedPacket packet);
    }
}

/*
 * Event data that carries one ReceivedPacket, together with its receive information, to
 * PacketReceived handlers.
 */
using System;
using ControllerTools.Common.Device;

namespace ControllerTools.Communication
{
	public class PacketReceivedEventArgs : EventArgs
	{
		public readonly ReceivedPacket ReceivedPacket;
    
		public PacketReceivedEventArgs(ReceivedPacket receivedPacket)
		{
			ReceivedPacket = receivedPacket;
		}
	}
}

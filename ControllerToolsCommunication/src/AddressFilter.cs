/*
 * Packet filter that accepts a packet only when its SourceAddress equals the address given at
 * construction.
 */
using ControllerTools.Common.Device;

namespace ControllerTools.Communication
{
	public class AddressFilter : IPacketFilter
	{
		public AddressFilter(byte address)
		{
			Address = address;
		}

		public byte Address { get; private set; }

		public bool Apply(Packet packet)
		{
			return packet.SourceAddress == Address;
		}
	}
}

/*
 * Apply returning true claims a received packet for its registered receiver.
 */
using ControllerTools.Common.Device;

namespace ControllerTools.Communication {
	public interface IPacketFilter {
		bool Apply(Packet packet);
	}
}

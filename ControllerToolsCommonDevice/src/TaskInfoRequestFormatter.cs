/*
 * Builds a TaskInfoRequest packet that has a header and no payload.
 */
namespace ControllerTools.Common.Device
{
	public class TaskInfoRequestFormatter : PacketFormatter
	{
		public override void CreatePacket(byte address)
		{
			Packet = new Packet(PacketType.TaskInfoRequest);
			Packet.InitializeHeader(address);
		}
	}

}

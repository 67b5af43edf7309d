/*
 * Formatter whose CreatePacket assigns no Packet at all.
 */
namespace ControllerTools.Common.Device
{
    public class ParameterVerifyFormatter : PacketFormatter
    {
        public override void CreatePacket(byte address)
        {
        }
    }
}

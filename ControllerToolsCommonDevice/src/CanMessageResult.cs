/*
 * Result codes for a CAN message, each stored in one byte.
 */
namespace ControllerTools.Common.Device
{
    public enum CanMessageResult : byte
    {
        Success = 0x00,
        ErrorNotSupported = 0x01,
        ErrorFailedUnknown = 0x02,
    }
}

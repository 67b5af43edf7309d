/*
 * Outcome of erasing a sector: zero is success and one is failure.
 */
namespace ControllerTools.Common.Device
{
    public enum EraseSectorResultCode
    {
        Success = 0,
        Failed = 1
    }
}

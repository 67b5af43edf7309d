/*
 * Final programming result: success, failed CRC check, or wrong hardware platform.
 */
namespace ControllerTools.Common.Device
{
    public enum ProgramDoneResultCode
    {
        Success = 0,
        CrcFailed = 1,
        HardwarePlatformWrong = 2
    }
}

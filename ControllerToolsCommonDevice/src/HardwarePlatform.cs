/*
 * Hardware platform identifiers stored as a uint. Known platforms take 1 to 7, and Undefined uses
 * 0xFFFFFFFF, the largest uint.
 */
namespace ControllerTools.Common.Device
{
    public enum HardwarePlatform : uint
    {
        FalconController       = 0x01,
        OrioleController       = 0x02,
        MerlinLoadCellModule    = 0x03,
        TestJig                = 0x04,
        MuxBoard               = 0x05,
        Thrasher               = 0x06,
        Robin                  = 0x07,
        Undefined              = 0xFFFFFFFF
    }
}

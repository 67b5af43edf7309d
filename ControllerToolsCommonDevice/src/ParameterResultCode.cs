/*
 * Result codes for parameter operations; Okay is 0 and five failure kinds take 1 to 5.
 */
namespace ControllerTools.Common.Device
{
    public enum ParameterResultCode
    {
        Okay              = 0x00,
        Error             = 0x01,
        InvalidParameter  = 0x02,
        OutOfRange        = 0x03,
        AccessDenied      = 0x04,
        IncorrectFormat   = 0x05
    }
}

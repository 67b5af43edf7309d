/*
 * Result codes for programming data into flash; 0 is success, and 1 to 7 are busy or flash error
 * states.
 */
namespace ControllerTools.Common.Device
{
    public enum ProgramDataResultCode
    {
        Success = 0,
        FlashBusy = 1,
        FlashErrorPGS = 2,
        FlashErrorPGP = 3,
        FlashErrorPGA = 4,
        FlashErrorWRP = 5,
        FlashErrorProgram = 6,
        FlashErrorOperation = 7
    }
}

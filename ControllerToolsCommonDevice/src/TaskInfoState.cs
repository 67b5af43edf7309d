/*
 * Task states stored in one byte, counting up from Running at 0 to Deleted at 4.
 */
namespace ControllerTools.Common.Device
{
    public enum TaskInfoState : byte
    {
        Running = 0,
        Ready,
        Blocked,
        Suspended,
        Deleted
    }
}

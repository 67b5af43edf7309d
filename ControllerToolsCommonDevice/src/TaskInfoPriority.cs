/*
 * Task priority levels stored in one byte, from Idle at 0 to Highest at 4.
 */
namespace ControllerTools.Common.Device
{
    public enum TaskInfoPriority : byte
    {
        Idle    = 0,
        Low     = 1,
        Medium  = 2,
        High    = 3,
        Highest = 4
    }
}

/*
 * Event log levels from Emergency at 0 to Debug at 7, with Unknown at -1 outside that range.
 */
namespace ControllerTools.Common.Device
{
    public enum EventLogLevel
    {
        Unknown = -1,
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Information = 6,
        Debug = 7
    }
}

/*
 * Outcome of a connection attempt: success or failed key validation.
 */
namespace ControllerTools.Common.Device
{
    public enum ConnectResultCode
    {
        Success = 0,
        KeyValidationFailed = 1
    }
}

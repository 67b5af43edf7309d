/*
 * Interface to start and cancel device polling; both calls return a bool.
 */
using ControllerTools.Common.Device;

namespace ControllerTools.Services
{
    public interface IDevicePollingService
    {
        bool InitiatePolling ();
        bool CancelPolling ();
    }
}

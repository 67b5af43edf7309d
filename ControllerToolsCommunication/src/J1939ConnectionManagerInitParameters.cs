using ControllerTools.Common;

namespace ControllerTools.Communication
{
  /// <summary>
  /// Start needs DevicePollingExecutionModel set and replaces its Target with the manager's polling
  /// routine.
  /// </summary>
  public class J1939ConnectionManagerInitParameters : ConnectionManagerInitParameters
  {
    /// <summary>
    /// The name of the RP1210 driver to use.
    /// </summary>
    public string DeviceName { get; private set; }
    
    /// <summary>
    /// Actions that specify the device polling interval.
    /// </summary>
    public IExecutionModel DevicePollingExecutionModel { get; set; }

    /// <summary>
    /// The device enumerator to handle device polling.
    /// </summary>
    public IBackgroundDeviceEnumerator BackgroundPoller;

    /// <summary>
    /// The name of the RP1210 device to use.
    /// </summary>
    /// <param name="device">The DeviceName for the RP1210 device.</param>
    public J1939ConnectionManagerInitParameters(string device)
    {
      DeviceName = device;
    }
  }
}

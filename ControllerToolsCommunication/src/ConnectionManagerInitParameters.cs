namespace ControllerTools.Communication
{
  /// <summary>
  /// What every connection manager's Start needs: where connections are kept and the
  /// enumerator that finds them. The managers take their own derived type.
  /// </summary>
  public class ConnectionManagerInitParameters
  {
    public IDeviceRepository DeviceRepository { get; set; }
    public IDeviceEnumeratorService DeviceEnumerator { get; set; }
  }
}

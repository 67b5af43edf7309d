/*
 * Hardware revisions numbered 0 to 4; RevA is 0 and the four RevB variants take 1 to 4.
 */
namespace ControllerTools.Common.Device
{
    public enum HardwareRevision
    {
        RevAYamarPowerline     = 0,
        RevBNoCommunication    = 1,
        RevBMicrochipBluetooth = 2,
        RevBYamarPowerline     = 3,
        RevBMicrochipWifi      = 4
    }
}

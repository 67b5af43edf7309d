/*
 * Names four CAN buses, numbered from zero, so Can1 is 0.
 */
namespace ControllerTools.Common.Device
{
    public enum CanBus
    {
        Can1 = 0,
        Can2 = 1,
        Can3 = 2,
        Can4 = 3
    }
}

/*
 * An empty abstract base whose protected constructor lets only subclasses be created.
 */
namespace ControllerTools.Common.Device
{
    public abstract class ConnectionParameters
    {
        protected ConnectionParameters()
        { }
    }
}

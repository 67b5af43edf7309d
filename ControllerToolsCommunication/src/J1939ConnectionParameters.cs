/*
 * Marker type that Connect requires in order to accept J1939 connection parameters.
 */
using ControllerTools.Common.Device;

namespace ControllerTools.Communication
{
  public class J1939ConnectionParameters : ConnectionParameters
  {
  }
}

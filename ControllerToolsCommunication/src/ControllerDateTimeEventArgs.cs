using System;

namespace ControllerTools.Communication
{
  /// <summary>
  /// The arguments of <see cref="ControllerDateTimeEventHandler"/>.
  /// </summary>
  public class ControllerDateTimeEventArgs : EventArgs
  {
  }
}

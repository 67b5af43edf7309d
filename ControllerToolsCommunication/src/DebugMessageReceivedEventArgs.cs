/*
 * Event data for one debug message: its level, its text, and the local time at which these
 * arguments were created.
 */
using System;
using ControllerTools.Common.Device;

namespace ControllerTools.Communication
{
  public class DebugMessageReceivedEventArgs : EventArgs
  {
    public readonly DateTime Timestamp;
    public EventLogLevel Level;
    public readonly string Message;
    
    public DebugMessageReceivedEventArgs(EventLogLevel logLevel, string message)
    {
      Timestamp = DateTime.Now;
      Level = logLevel;
      Message = message;
    }
  }
}

/*
 * Contract for a runner that is started and stopped and holds two bool-returning delegates.
 */
using System;

namespace ControllerTools.Common
{
    public interface IExecutionModel
    {
        Func<bool> Target { get; set; }
        Func<bool> StopTarget { get; set; }
        void Start();
        void Stop();
    }
}

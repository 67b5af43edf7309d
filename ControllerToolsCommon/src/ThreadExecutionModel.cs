/*
 * Stop signals the worker and, unless it is called from that worker, waits for it to end before
 * calling StopTarget. _lock guards _thread and _stopping, so Start and Stop may come from any
 * thread. Target's bool result is ignored.
 */
using System;
using System.Threading;

namespace ControllerTools.Common
{
    /// <summary>
    /// Runs Target on its own background thread every interval milliseconds from Start until
    /// Stop; Stop then runs StopTarget. Start while running does nothing.
    /// </summary>
    public class ThreadExecutionModel : IExecutionModel
    {
        private readonly int _interval;
        private readonly object _lock = new object();
        private Thread _thread;
        private ManualResetEvent _stopping;

        public ThreadExecutionModel(int interval)
        {
            _interval = interval;
        }

        public Func<bool> Target { get; set; }

        public Func<bool> StopTarget { get; set; }

        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null)
                {
                    return;
                }

                // Each run gets a fresh event, captured by the lambda, so a worker still ending
                // after an earlier Stop never sees a later run's event.
                var stopping = new ManualResetEvent(false);
                _stopping = stopping;
                _thread = new Thread(() => Run(stopping)) { IsBackground = true, Name = "ThreadExecutionModel" };
                _thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                if (thread == null)
                {
                    return;
                }

                _stopping.Set();
                _thread = null;
            }

            // When Target itself calls Stop, joining would wait on the current thread forever, so
            // the join is skipped and StopTarget runs on the worker.
            if (thread != Thread.CurrentThread)
            {
                thread.Join();
            }

            StopTarget?.Invoke();
        }

        private void Run(ManualResetEvent stopping)
        {
            // WaitOne returns true once Stop sets the event, which ends the loop. An interval of 0
            // loops without pausing, and -1 waits until Stop.
            do
            {
                Target?.Invoke();
            }
            while (!stopping.WaitOne(_interval));
        }
    }
}

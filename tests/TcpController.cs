/*
 * Test fixture that runs a ControllerSimulator in its own temporary folder on a free loopback port
 * and connects the TCP transport to it. A TcpDeviceEnumerator aimed at that port feeds a
 * TcpConnectionManager, which fills a DeviceRepository on each pass of the polling thread. The
 * constructor waits until the repository holds the controller and its sub-device, and Dispose
 * stops polling, then the manager, then the simulator.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ControllerTools.Common;
using ControllerTools.Communication;
using ControllerToolsExample;

namespace ControllerTools.Tests
{
    /// <summary>
    /// The controller stand-in on a free loopback port, found through the TCP transport as the
    /// program joins it: enumerator, connection manager and polling.
    /// </summary>
    sealed class TcpController : IDisposable
    {
        /// <summary>
        /// Each fixture has its own folder; the simulator is given it, and file tests read what
        /// lands there.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly ControllerSimulator.ControllerSimulator Simulator;
        public readonly DeviceRepository Repository = new DeviceRepository();
        public readonly TcpConnectionManager Manager = new TcpConnectionManager();
        public readonly TcpDeviceEnumerator Enumerator;
        public readonly ThreadExecutionModel Polling = new ThreadExecutionModel(100);

        public TcpController()
        {
            Directory.CreateDirectory(Folder);
            Simulator = new ControllerSimulator.ControllerSimulator(Folder);
            // The stand-in takes the first free port from a random start.
            for (int port = 20000 + new Random().Next(10000); ; port++)
            {
                try
                {
                    // A SocketException from a busy port moves on to the next one. The loop only
                    // ends once Start succeeds.
                    Simulator.Start(port);
                    break;
                }
                catch (System.Net.Sockets.SocketException)
                {
                }
            }
            Enumerator = new TcpDeviceEnumerator(Repository, new ThreadExecutionModel(TcpConnectionManager.ReceivePollingInterval), IPAddress.Loopback, Simulator.Port);
            Manager.Start(new TcpConnectionManagerInitParameters
            {
                DeviceRepository = Repository,
                DeviceEnumerator = Enumerator,
                DevicePollingExecutionModel = Polling
            });
            Polling.Start();
            // Waits up to Until's default 10 seconds. The result is not checked, so tests assert
            // on the devices themselves.
            Until(() => Repository.Count() == 2);
        }

        /// <summary>
        /// The master controller is looked up at address 0 on each access.
        /// </summary>
        public IDeviceConnection Master => Repository.GetByAddress(0);

        public IDeviceConnection SubDevice => Repository.GetByAddress(ControllerSimulator.ControllerSimulator.SubDeviceAddress);

        /// <summary>
        /// Until checks the condition every 20 ms and returns true as soon as it holds, even on the
        /// first check. It returns false once the deadline has passed, so callers wrap it in
        /// Assert.True.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Polling.Stop();
            Manager.Stop();
            Simulator.Stop();
        }
    }
}

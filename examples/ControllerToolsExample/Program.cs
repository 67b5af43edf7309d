/*
 * Wires a TcpConnectionManager to this DeviceRepository and a TCP enumerator. It then runs the
 * polling model itself and checks the repository until two connections appear or 10 seconds pass.
 * The connection with the lowest bus address then serves the parameter read and the file listing.
 * Returns 1 when nothing was found, otherwise 0.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using ControllerTools.Common;
using ControllerTools.Common.Parameters;
using ControllerTools.Communication;
using ControllerTools.FileOperations;

namespace ControllerToolsExample
{
    /// <summary>
    /// Finds the controllers behind a TCP (WiFi) host, prints their identity, reads parameter 1
    /// and lists the files: ControllerToolsExample [address] [port].
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            var port = args.Length > 1 ? int.Parse(args[1]) : 2000;

            var repository = new DeviceRepository();
            var polling = new ThreadExecutionModel(500);
            var manager = new TcpConnectionManager();
            manager.Start(new TcpConnectionManagerInitParameters
            {
                DeviceRepository = repository,
                DeviceEnumerator = new TcpDeviceEnumerator(repository, new ThreadExecutionModel(TcpConnectionManager.ReceivePollingInterval), address, port),
                DevicePollingExecutionModel = polling
            });
            // The program starts this polling model itself and stops it after the wait below.
            polling.Start();

            var deadline = DateTime.Now.AddSeconds(10);
            while (repository.Count() < 2 && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            polling.Stop();

            // Sorted by bus address, so controllers[0] is the lowest address found.
            var controllers = repository.GetAllConnections().OrderBy(c => c.Address).ToList();
            if (controllers.Count == 0)
            {
                Console.WriteLine("No controller found at {0}:{1}.", address, port);
                return 1;
            }

            foreach (var controller in controllers)
            {
                var identity = controller.ControllerInformation;
                // {4:X6} prints the version as six hex digits, for example 0x10203 as 010203.
                // Trailing NUL characters are trimmed from the serial, and a null serial prints as
                // empty.
                Console.WriteLine("Controller at bus address {0}: name '{1}', serial {2}, software {3} version {4:X6}",
                    controller.Address, identity.ExtractDeviceName(), identity.SerialNumber?.TrimEnd('\0'), identity.SoftwarePartNumber, identity.SoftwareVersion);
            }

            var master = controllers[0];
            var parameter = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 1, "Parameter 1").CreateStoreInstance();
            var read = new ParametersService(master).ReadParameters(new[] { parameter });
            if (read.Result == ParameterReadOperationResults.ResultCode.Success)
            {
                // The store instance takes the value read only when the read succeeded.
                parameter.Update(read.Parameters[0].Value);
                Console.WriteLine("Parameter 1 = {0}", parameter.GetValueString());
            }
            else
            {
                Console.WriteLine("Reading parameter 1 failed: {0}", read.Result);
            }

            using (var files = new FileService(master))
            {
                // Initialize comes before ListDirectory, and the using block disposes the service
                // even if listing throws.
                files.Initialize();
                foreach (var file in files.ListDirectory())
                {
                    Console.WriteLine("File {0} ({1} bytes)", file.Name, file.Size);
                }
            }

            manager.Stop();
            return 0;
        }
    }
}

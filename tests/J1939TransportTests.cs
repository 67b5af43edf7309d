/*
 * Starts a controller simulator and points the RP1210 driver list at it and at a second entry. It
 * then checks that the J1939 manager, enumerator and polling loop register only the controller at
 * 0x80, read a parameter from it, and time out once stopped. The manager is started with the
 * repository, enumerator and polling model before polling.Start. The finally block stops all three
 * even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ControllerTools.Common;
using ControllerTools.Common.Parameters;
using ControllerTools.Communication;
using ControllerToolsExample;
using rp1210;
using Xunit;

namespace ControllerTools.Tests
{
    public class J1939TransportTests
    {
        const byte ControllerAddress = 0x80;
        const byte ForeignAddress = 0x81;

        [Fact]
        public void FindsTheControllerByItsAddressClaimAndTalksToIt()
        {
            var simulator = new ControllerSimulator.ControllerSimulator(Path.GetTempPath(), ControllerAddress);
            simulator.Start(0);
            // Lists two SIM121032 entries separated by ';': one at the simulator's port with
            // ControllerAddress, and one at port 9 with ForeignAddress.
            Environment.SetEnvironmentVariable(RP121032.DriversVariable,
                "SIM121032=127.0.0.1:" + simulator.Port + "," + ControllerAddress + ",587;SIM121032=127.0.0.1:9," + ForeignAddress + ",100");

            var repository = new DeviceRepository();
            var manager = new J1939DeviceConnectionManager();
            var enumerator = new J1939DeviceEnumerator(repository, manager);
            var polling = new ThreadExecutionModel(100);
            manager.Start(new J1939ConnectionManagerInitParameters("SIM121032")
            {
                DeviceRepository = repository,
                DeviceEnumerator = enumerator,
                DevicePollingExecutionModel = polling
            });
            polling.Start();
            try
            {
                // Nothing is available before polling has run.
                Assert.False(manager.IsAvailable());
                // Waits until polling has filled in the controller's serial number.
                Assert.True(TcpController.Until(() => repository.GetByAddress(ControllerAddress)?.ControllerInformation.SerialNumber != null));
                var connection = Assert.IsType<J1939Connection>(repository.GetByAddress(ControllerAddress));
                Assert.Equal("controller", connection.ControllerInformation.ExtractDeviceName());
                Assert.Equal(4002u, connection.ControllerInformation.SoftwarePartNumber);
                // Only the controller's address ends up in the repository.
                Assert.Equal(1, repository.Count());

                var parameter = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 1, "P").CreateStoreInstance();
                var service = new ParametersService(connection) { ReadTimeout = 300 };
                var read = service.ReadParameters(new[] { parameter });
                Assert.Equal(ParameterReadOperationResults.ResultCode.Success, read.Result);
                Assert.Equal(1234, BitConverter.ToUInt16(read.Parameters.Single().Value, 0));

                polling.Stop();
                manager.Stop();
                Thread.Sleep(200);
                // After stopping, the read gets no reply within the 300 ms ReadTimeout and reports
                // ReceiveTimeout.
                Assert.Equal(ParameterReadOperationResults.ResultCode.ReceiveTimeout, service.ReadParameters(new[] { parameter }).Result);
                // Connect rejects TCP parameters with ArgumentException and returns null for J1939
                // parameters here.
                Assert.Throws<ArgumentException>(() => manager.Connect(new TcpConnectionParameters()));
                Assert.Null(manager.Connect(new J1939ConnectionParameters()));
            }
            finally
            {
                polling.Stop();
                manager.Stop();
                simulator.Stop();
            }
        }
    }
}

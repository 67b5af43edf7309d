using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControllerTools.Common;
using ControllerTools.Common.Device;
using ControllerTools.Common.Parameters;
using ControllerTools.Communication;
using ControllerToolsExample;
using FTD2XX_NET;
using Xunit;

namespace ControllerTools.Tests
{
    public class UsbTransportTests
    {
        static ControllerSimulator.ControllerSimulator StartController(string serial, string comPort = null)
        {
            var simulator = new ControllerSimulator.ControllerSimulator(Path.GetTempPath());
            // Start(0) leaves the port choice to Start; the port actually used is read back from
            // simulator.Port.
            simulator.Start(0);
            Environment.SetEnvironmentVariable(FTDI.AdaptersVariable,
                serial + "=127.0.0.1:" + simulator.Port + (comPort == null ? "" : "," + comPort));
            return simulator;
        }

        [Fact]
        public void FindsTheAdapterItsControllerAndSubDevice()
        {
            var simulator = StartController("FT01", "ttyUSB0");
            var repository = new DeviceRepository();
            // The 1500 ms timeout lets the final removal happen within Until's 10 seconds. Each
            // polling pass runs an enumeration with 200 as its argument.
            var enumerator = new FtdiDeviceEnumerator(repository) { ConnectionTimeout = 1500 };
            var polling = new ThreadExecutionModel(50) { Target = () => enumerator.StartEnumeration(200) };
            polling.Start();
            try
            {
                Assert.True(TcpController.Until(() => repository.Count() == 2));
                var usb = Assert.IsType<UsbDeviceConnection>(repository.GetByAddress(0));
                Assert.Equal("controller", usb.ControllerInformation.ExtractDeviceName());
                // SerialPort comes from the ",ttyUSB0" suffix in the variable.
                Assert.Equal("ttyUSB0", usb.SerialPort);
                var sub = Assert.IsType<UsbSlaveDeviceConnection>(repository.GetByAddress(ControllerSimulator.ControllerSimulator.SubDeviceAddress));
                Assert.Equal("pump", sub.ControllerInformation.ExtractDeviceName());

                var parameter = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 1, "P").CreateStoreInstance();
                var read = new ParametersService(sub).ReadParameters(new[] { parameter });
                Assert.Equal(ParameterReadOperationResults.ResultCode.Success, read.Result);
                // Through the sub-device, parameter 1 reads 77.
                Assert.Equal(77, BitConverter.ToUInt16(read.Parameters.Single().Value, 0));

                simulator.Stop();
                Assert.True(TcpController.Until(() => repository.Count() == 0));
            }
            finally
            {
                polling.Stop();
                // Stop runs here on every path, including after the Stop inside the try.
                simulator.Stop();
            }
        }

        [Fact]
        public void AnAdapterThatDoesNotAnswerIsClosedAfterTheScan()
        {
            var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            silent.Start();
            // No port name suffix, and the listener never replies.
            Environment.SetEnvironmentVariable(FTDI.AdaptersVariable, "FT03=127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port);
            var enumerator = new FtdiDeviceEnumerator(new DeviceRepository());
            // The scan finds nothing because the adapter never answers within 100.
            Assert.Empty(enumerator.GetConnectedDevices(100));
            using (var first = silent.AcceptSocket())
            {
                // The peer reads what the scan sent, then sees the adapter's connection closed.
                first.ReceiveTimeout = 2000;
                var sent = new byte[4096];
                // The loop reads until Receive returns 0 on an orderly close. If the connection
                // stays open, the 2-second ReceiveTimeout makes Receive throw instead.
                while (first.Receive(sent) > 0)
                {
                }
            }
            silent.Stop();
        }

        [Fact]
        public void ConsoleTextBetweenPacketsRaisesDebugMessages()
        {
            var simulator = StartController("FT02");
            var usb = new UsbDeviceConnection(new FTDI());
            var messages = new List<DebugMessageReceivedEventArgs>();
            usb.DebugMessageReceived += (sender, args) => messages.Add(args);
            try
            {
                Assert.True(usb.Open("FT02"));
                // The variable has no port name suffix, so SerialPort is null.
                Assert.Null(usb.SerialPort);
                usb.StartReceiver();
                var request = new TaskInfoRequestFormatter();
                request.CreatePacket(0);
                request.CompletePacket();
                // Sending a task info request gets traffic flowing; the text the simulator writes
                // outside packets is what raises the event.
                Assert.True(usb.Send(request.Packet));

                Assert.True(TcpController.Until(() => messages.Count == 1));
                // The message keeps its full text, "INFO: " prefix included, and is raised at
                // Information level.
                Assert.Equal("INFO: Controller stand-in ready", messages[0].Message);
                Assert.Equal(EventLogLevel.Information, messages[0].Level);
                // A serial missing from the variable fails to open.
                Assert.False(usb.Open("FT99"));
            }
            finally
            {
                usb.Dispose();
                simulator.Stop();
            }
        }
    }
}

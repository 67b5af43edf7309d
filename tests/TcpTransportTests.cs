/*
 * End-to-end tests of the TCP transport against the simulator, mostly through the TcpController
 * fixture. They cover discovery and identity of the controller and sub-device, manual connect and
 * shutdown, removal of a silent controller, and parameter reads and sets. They also cover
 * reprogramming from Intel HEX files, the IntelHex line reader, and file transfer. Helpers build
 * Intel HEX records and files and run a reprogramming to completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ControllerTools.Common;
using ControllerTools.Common.Device;
using ControllerTools.Common.Parameters;
using ControllerTools.Communication;
using ControllerTools.FileOperations;
using LibGIS.Net;
using Xunit;

namespace ControllerTools.Tests
{
    public class TcpTransportTests
    {
        [Fact]
        public void FindsTheControllerAndItsSubDeviceWithTheirIdentity()
        {
            using (var controller = new TcpController())
            {
                Assert.IsType<TcpDeviceConnection>(controller.Master);
                Assert.Equal("controller", controller.Master.ControllerInformation.ExtractDeviceName());
                Assert.Equal(4002u, controller.Master.ControllerInformation.SoftwarePartNumber);
                // The sub-device is a slave connection whose MasterConnection is the same object
                // as the discovered master.
                var sub = Assert.IsType<TcpSlaveDeviceConnection>(controller.SubDevice);
                Assert.Same(controller.Master, sub.MasterConnection);
                Assert.Equal("pump", sub.ControllerInformation.ExtractDeviceName());
                Assert.Equal(1002u, sub.ControllerInformation.SoftwarePartNumber);
                Assert.Equal((uint)HardwarePlatform.FalconController, sub.ControllerInformation.PlatformId);
            }
        }

        [Fact]
        public void ConnectOpensAConnectionAndStopClosesThem()
        {
            using (var controller = new TcpController())
            {
                int passes = 0;
                // Counts enumeration passes so the test can wait for two full passes.
                controller.Enumerator.EnumerationCompleted += (enumerator, devices) => passes++;
                // Port is a short. The fixture's ports lie between 20000 and 29999, so they fit.
                var connection = (TcpDeviceConnection)controller.Manager.Connect(new TcpConnectionParameters { IpAddress = "127.0.0.1", Port = (short)controller.Simulator.Port });
                Assert.True(connection.IsOpened);
                // Two polling passes, each pruning the connections silent for ConnectionTimeout.
                Assert.True(TcpController.Until(() => passes >= 2));
                // The connection opened by hand is still listed after two passes of pruning.
                Assert.Contains(connection, controller.Repository.GetAllConnections());
                Assert.Equal(1234, BitConverter.ToUInt16(ReadParameter(connection, 1).Value, 0));

                // Stopping the manager closes both the connection opened by hand and the
                // discovered master.
                controller.Polling.Stop();
                controller.Manager.Stop();
                Assert.False(connection.IsOpened);
                Assert.False(((TcpDeviceConnection)controller.Master).IsOpened);

                Assert.Throws<ArgumentException>(() => controller.Manager.Connect(new J1939ConnectionParameters()));
                // Connect with non-TCP parameters, and Start with base init parameters, are both
                // refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => new TcpConnectionManager().Start(new ConnectionManagerInitParameters()));
            }
        }

        [Fact]
        public void AControllerThatStopsAnsweringIsDropped()
        {
            using (var controller = new TcpController())
            {
                // A 500 ms timeout lets the silent controller be removed well within Until's 10
                // seconds.
                controller.Enumerator.ConnectionTimeout = 500;
                controller.Simulator.Stop();
                Assert.True(TcpController.Until(() => controller.Repository.Count() == 0));
            }
        }

        /// <summary>
        /// Reads one unsigned 16-bit parameter and asserts the whole operation succeeded. It
        /// returns that parameter's fragment so callers can check its raw bytes or its own result
        /// code.
        /// </summary>
        static ParameterReadResultFragment ReadParameter(IDeviceConnection connection, ushort id)
        {
            var parameter = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, id, "P").CreateStoreInstance();
            var result = new ParametersService(connection).ReadParameters(new[] { parameter });
            Assert.Equal(ParameterReadOperationResults.ResultCode.Success, result.Result);
            return result.Parameters.Single();
        }

        [Fact]
        public void ReadsAndSetsParametersOnTheControllerAndItsSubDevice()
        {
            using (var controller = new TcpController())
            {
                Assert.Equal(1234, BitConverter.ToUInt16(ReadParameter(controller.Master, 1).Value, 0));
                // An unknown id still gives an overall success, but its fragment carries
                // InvalidParameter.
                Assert.Equal((byte)ParameterResultCode.InvalidParameter, ReadParameter(controller.Master, 99).ResultCode);

                var parameter = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 1, "P").CreateStoreInstance();
                parameter.Value = (ushort)4321;
                var set = new ParametersService(controller.SubDevice).SetParameters(new[] { parameter });
                Assert.Equal(ParameterSetOperationResults.ResultCode.Success, set.Result);
                Assert.Equal((byte?)0, set.Parameters.Single().ResultCode);
                Assert.Equal(4321, BitConverter.ToUInt16(ReadParameter(controller.SubDevice, 1).Value, 0));
                // The set reached only the sub-device: the master's parameter 1, read straight
                // from the simulator, is still 1234.
                Assert.Equal(1234, BitConverter.ToUInt16(controller.Simulator.GetParameter(0, 1), 0));
            }
        }

        [Fact]
        public void ParameterRequestsTimeOutWhenNothingAnswers()
        {
            using (var controller = new TcpController())
            {
                var absent = new TcpSlaveDeviceConnection(controller.Master, 9);
                // The filter registered on the master lets replies addressed to 9 reach this
                // connection. Nothing answers at 9, so both requests run into their 200 ms
                // timeouts.
                controller.Master.RegisterFilter(absent.PacketFilter, absent);
                var service = new ParametersService(absent) { ReadTimeout = 200, SetTimeout = 200 };
                var parameter = new BooleanParameterDescriptor(1, "B").CreateStoreInstance();
                Assert.Equal(ParameterReadOperationResults.ResultCode.ReceiveTimeout, service.ReadParameters(new[] { parameter }).Result);
                Assert.Equal(ParameterSetOperationResults.ResultCode.ReceiveTimeout, service.SetParameters(new[] { parameter }).Result);
                // A null parameter list gives a null result rather than a request.
                Assert.Null(service.ReadParameters(null));
            }
        }

        /// <summary>
        /// Builds one Intel HEX line: the byte count, the 16-bit address high byte first, the
        /// record type, the data, and then a checksum. The checksum is the low 8 bits of the
        /// negated byte sum, all in uppercase hex after ':'. For type 1 at address 0 the bytes sum
        /// to 1, giving ":00000001FF".
        /// </summary>
        static string Record(int type, int address, params byte[] data)
        {
            var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            bytes.AddRange(data);
            bytes.Add((byte)(-bytes.Sum(b => b) & 0xFF));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Writes an extended linear address of 0x0800, so data lands at 0x08000000. The first 16
        /// program bytes go at offset 0 and the rest at 16, followed by a blank line, 16 bytes of
        /// 0xFF at 0x100, and an end record. The caller picks the extension to exercise name
        /// checks.
        /// </summary>
        static string HexFile(string extension, byte[] program)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllLines(path, new[]
            {
                Record(IntelHex.XTND_LIN_ADDR_REC, 0, 0x08, 0x00),
                Record(IntelHex.DATA_REC, 0, program.Take(16).ToArray()),
                "",
                Record(IntelHex.DATA_REC, 16, program.Skip(16).ToArray()),
                Record(IntelHex.DATA_REC, 0x100, Enumerable.Repeat((byte)0xFF, 16).ToArray()),
                Record(IntelHex.EOF_REC, 0)
            });
            return path;
        }

        /// <summary>
        /// Initialize must succeed before DoReprogramming. Completion is signalled by the
        /// ReprogrammingCompleted event, which is awaited for up to 30 seconds. The timeout covers
        /// both the connect and reboot waits.
        /// </summary>
        static ReprogrammingService Reprogram(IDeviceConnection connection, string file, int timeout = 5000)
        {
            var service = new ReprogrammingService(connection, file) { ConnectTimeout = timeout, RebootTimeout = timeout };
            var done = new ManualResetEventSlim();
            service.ReprogrammingCompleted += (s, e) => done.Set();
            Assert.True(service.Initialize());
            service.DoReprogramming();
            Assert.True(done.Wait(30000));
            return service;
        }

        [Fact]
        public void ReprogramsTheControllerFromAnIntelHexFile()
        {
            var program = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
            using (var controller = new TcpController())
            {
                var service = Reprogram(controller.Master, HexFile(".hex", program));
                Assert.Equal(ReprogrammingResultCode.Success, service.ReprogrammingResult);
                Assert.Equal(ReprogrammingService.ReprogrammingStatus.Completed, service.Status);
                Assert.Equal(program, controller.Simulator.ReadImage(0x08000000, 40));

                // A file without the .hex extension fails, and the image still holds the earlier
                // program.
                var wrongName = Reprogram(controller.Master, HexFile(".txt", new byte[40]));
                Assert.NotEqual(ReprogrammingResultCode.Success, wrongName.ReprogrammingResult);
                Assert.Equal(program, controller.Simulator.ReadImage(0x08000000, 40));
                var malformed = Path.GetTempFileName() + ".hex";
                // The data line's bytes sum to 2, so its checksum should be 0xFE, not 0xFF; the
                // file also has no end record.
                File.WriteAllLines(malformed, new[] { Record(IntelHex.XTND_LIN_ADDR_REC, 0, 0x08, 0x00), ":0100000001FF" });
                Assert.NotEqual(ReprogrammingResultCode.Success, Reprogram(controller.Master, malformed).ReprogrammingResult);
                Assert.Equal(program, controller.Simulator.ReadImage(0x08000000, 40));
            }
        }

        [Fact]
        public void ReprogrammingErasesNothingWhenTheControllerNeverAnswers()
        {
            // A listener on port 0 gets a system-chosen port. It accepts the connection but never
            // replies.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var connection = new TcpDeviceConnection(new PelsalixSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
                new ThreadExecutionModel(TcpConnectionManager.ReceivePollingInterval), IPAddress.Loopback, ((IPEndPoint)silent.LocalEndpoint).Port);
            Assert.True(connection.Open());
            connection.StartReceiver();
            using (var peer = silent.AcceptSocket())
            {
                // With a 100 ms timeout the controller never answers and the run ends in
                // FailedTimeout.
                Assert.Equal(ReprogrammingResultCode.FailedTimeout, Reprogram(connection, HexFile(".hex", new byte[40]), 100).ReprogrammingResult);
                var received = new byte[peer.Available];
                peer.Receive(received);
                // Searches everything the peer received for 'C','P' followed by the sector-erase
                // type code. Stopping the range two short keeps i + 2 inside the array.
                Assert.DoesNotContain(Enumerable.Range(0, received.Length - 2), i => received[i] == 'C' && received[i + 1] == 'P' && received[i + 2] == PacketType.SectorEraseRequest);
            }
            connection.Dispose();
            silent.Stop();
        }

        [Fact]
        public void IntelHexReaderReportsEachKindOfLine()
        {
            // The five lines are a valid data record, plain text without ':', a bad checksum, a
            // truncated record, and an end record.
            var lines = string.Join("\n", Record(0, 0x1234, 1, 2), "note", ":0100000001FF", ":01000000", Record(1, 0)) + "\n";
            var reader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(lines)));
            var hex = new IntelHex();
            var record = hex.Read(reader);
            Assert.Equal(0, hex.Status);
            Assert.Equal(0x1234, record.address);
            Assert.Equal(new byte[] { 1, 2 }, record.data.Take(record.dataLen).ToArray());
            Assert.Null(hex.Read(reader));
            // The line without ':' gives status -5 and no record.
            Assert.Equal(-5, hex.Status);
            Assert.Null(hex.Read(reader));
            Assert.Equal(IntelHex.HEX_STATUS_CHECKSUM, hex.Status);
            Assert.Null(hex.Read(reader));
            Assert.Equal(IntelHex.HEX_STATUS_INVALID_RECORD, hex.Status);
            Assert.Equal(IntelHex.EOF_REC, hex.Read(reader).type);
            Assert.Null(hex.Read(reader));
            // Past the end record the stream is exhausted, which gives another negative status,
            // distinct from -5.
            Assert.True(hex.Status < 0 && hex.Status != -5);
        }

        [Fact]
        public void ListsWritesReadsAndRemovesControllerFiles()
        {
            using (var controller = new TcpController())
            using (var files = new FileService(controller.Master))
            {
                files.Initialize();
                // 3500 bytes of i*7, truncated to a byte, so shifted or dropped bytes change the
                // comparison.
                var content = Enumerable.Range(0, 3500).Select(i => (byte)(i * 7)).ToArray();
                var local = Path.GetTempFileName();
                File.WriteAllBytes(local, content);

                // A null worker is accepted. The written file appears in the simulator's folder
                // with the same bytes.
                Assert.True(files.WriteFile(null, "log1.bin", local));
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(controller.Folder, "log1.bin")));
                var listed = files.ListDirectory().Single();
                Assert.Equal("log1.bin", listed.Name);
                Assert.Equal(3500u, listed.Size);

                var copy = Path.GetTempFileName();
                Assert.True(files.ReadFile(null, "log1.bin", copy, 3500));
                Assert.Equal(content, File.ReadAllBytes(copy));
                var worker = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true };
                // With size 0 and a progress-reporting worker, the whole file is still read back.
                Assert.True(files.ReadFile(worker, "log1.bin", copy, 0));
                Assert.Equal(content, File.ReadAllBytes(copy));

                Assert.True(files.RemoveFile("log1.bin"));
                Assert.Empty(files.ListDirectory());
                // A second removal of the same file returns false, as does reading a file that
                // does not exist.
                Assert.False(files.RemoveFile("log1.bin"));
                Assert.False(files.ReadFile(null, "missing.bin", copy, 10));
            }
        }
    }
}

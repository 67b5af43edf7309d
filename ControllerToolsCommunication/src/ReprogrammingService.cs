/*
 * Reflashes a controller's application from an Intel HEX file over an IDeviceConnection, doing the
 * whole exchange on a BackgroundWorker. Initialize locks the bus and attaches the packet handler.
 * DoReprogramming then starts the worker, which runs up to three connect-and-reboot rounds, sizes
 * and loads the image, erases the application sectors, sends the image block by block, sends the
 * program-done command and finally a disconnect. Each step puts the one response type it expects
 * into reprogrammingPacketFilterType and waits on receiveEvent; the handler stores a matching
 * packet in lastReceivedPacket and sets the event. ReprogrammingResult keeps the last failure
 * cause a step recorded, or Success once the program-done reply reports it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using ControllerTools.Common.Device;
using LibGIS.Net;
using NLog;

namespace ControllerTools.Communication
{
    public class ReprogrammingService
    {
        private static readonly Logger Log = LogManager.GetLogger("ReprogrammingService");

        /// <summary>
        /// The worker thread writes Status as it runs, so readers on other threads see it change
        /// while a run is in progress.
        /// </summary>
        public enum ReprogrammingStatus
        {
            Inactive,
            WaitingForConnectResponse,
            ConnectFailed,
            Connected,
            WaitingForDeviceReboot,
            DeviceCompleted,
            TransmittingData,
            ReceivingData,
            WaitingForProgramDataResponse,
            WaitingForProgramDoneResponse,
            SendingDisconnect,
            Completed
        }

        /// <summary>
        /// Status of the reprogramming service
        /// </summary>
        public ReprogrammingStatus Status { get; private set; }

        /// <summary>
        /// Result of the connect operation
        /// </summary>
        public ConnectResultCode ConnectionResult { get; private set; }

        /// <summary>
        /// Result of the program done operation
        /// </summary>
        public ProgramDoneResultCode ProgramDoneResult { get; private set; }

        /// <summary>
        /// Result of the reprogramming operation
        /// </summary>
        public ReprogrammingResultCode ReprogrammingResult { get; private set; }

        /// <summary>
        /// Timeout for the process of receiving connect responses
        /// </summary>
        public int ConnectTimeout { get; set; }

        /// <summary>
        /// Timeout for the process of receiving responses to the reset, delay.
        /// </summary>
        public int RebootTimeout { get; set; }

        /// <summary>
        /// Timeout for the process of receiving the sector erase response.
        /// </summary>
        public int SectorEraseTimeout { get; set; }

        /// <summary>
        /// Timeout for the process of receiving the data write packet responses.
        /// </summary>
        public int ProgrammingDataTimeout { get; set; }

        /// <summary>
        /// Raised from the worker's RunWorkerCompleted after the packet handler is detached;
        /// whether the run worked is read from ReprogrammingResult, not from the event arguments.
        /// </summary>
        public event EventHandler ReprogrammingCompleted;

        /// <summary>
        /// Re-raised from the worker's ProgressChanged with a whole percentage, 0 to 100, of the
        /// image bytes sent.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;


        /// <summary>
        /// Starts unsignalled; the packet handler sets it, and a step resets it once it has taken
        /// its response so the next step's wait does not return at once.
        /// </summary>
        private readonly ManualResetEventSlim receiveEvent;

        private readonly IDeviceConnection connection;
        /// <summary>
        /// Written by the handler thread before the event is set, and read by the worker after its
        /// wait succeeds.
        /// </summary>
        private ReceivedPacket lastReceivedPacket;
        private bool initialized;

        /// <summary>
        /// Packet types the handler currently accepts. Each step fills it with one type before
        /// sending and clears it once a reply came, so late or unrelated replies are logged and
        /// dropped.
        /// </summary>
        private List<byte> reprogrammingPacketFilterType = new List<byte>();

        private BackgroundWorker worker;
        private readonly string softwareFileName;

        public ReprogrammingService(IDeviceConnection targetConnection, string selectedFile)
        {
            connection = targetConnection;
            softwareFileName = selectedFile;
            Status = ReprogrammingStatus.Inactive;

            // Timeouts are in milliseconds; the sector erase allows the longest wait, and the
            // program-done step reuses ProgrammingDataTimeout.
            ConnectTimeout = 5000;
            RebootTimeout = 5000;
            SectorEraseTimeout = 10000;
            ProgrammingDataTimeout = 5000;

            receiveEvent = new ManualResetEventSlim(false);

            initialized = false;

            // Progress reporting must stay on, since ProcessHexRecordFile calls ReportProgress,
            // which throws when WorkerReportsProgress is false.
            worker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };
            worker.DoWork += WorkerOnDoWork;
            worker.ProgressChanged += WorkerOnProgressChanged;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Detaching the handler here means the next run needs a fresh Initialize call to receive
        /// any responses. BackgroundWorker raises this on the context captured when RunWorkerAsync
        /// was called.
        /// </summary>
        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            connection.PacketReceived -= ConnectionOnPacketReceived;

            // Raise an event to let the interested party that the reprogramming has completed.
            ReprogrammingCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs progressChangedEventArgs)
        {
            // Re-raise the event
            ProgressChanged?.Invoke(this, progressChangedEventArgs);
        }

        /// <summary>
        /// The BackgroundWorker catches any exception here, including the one for a missing
        /// Initialize, so the caller of DoReprogramming never sees it. The bool result goes into
        /// the completed event's arguments, which worker_RunWorkerCompleted does not pass on.
        /// </summary>
        private void WorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            // The background thread will do the reprogramming
            doWorkEventArgs.Result = DoReprogrammingInternal();
        }

        /// <summary>
        /// Prepare the service for use before calling DoReprogramming.
        /// </summary>
        /// <returns>True if the service is successfully initialized.</returns>
        public bool Initialize()
        {
            connection.LockBus();
            // FailedUnknown is the starting value, so a run that fails without any step recording
            // a cause still reports a failure.
            ReprogrammingResult = ReprogrammingResultCode.FailedUnknown;
            // The handler stays attached until the worker completes.
            connection.PacketReceived += ConnectionOnPacketReceived;
            initialized = true;

            return initialized;
        }

        /// <summary>
        /// The workhorse for reprogramming starts here in a background thread.
        /// This was privatized to prevent implementations from calling it.
        /// </summary>
        /// <returns></returns>
        private bool DoReprogrammingInternal()
        {
            // Initialize must come first, because it attaches the packet handler; without it every
            // wait would time out.
            if (!initialized)
            {
                throw new InvalidOperationException("Call Initialize before attempting to use this service.");
            }

            // Each round is a connect followed, if that worked, by a reboot. At most three rounds
            // run: failures take allowedRetries from 3 to 2 and from 2 to 1, repeating each time,
            // and a third failure takes it to 0 and stops.
            int allowedRetries = 3;
            bool controllerResetSuccessful = false;

            do
            {
                //      2 Attempt a connect (multiple attempts?)
                controllerResetSuccessful = DoConnectOperation();

                //      3 send a reboot command (delay (5 seconds?) waiting for the reboot message)
                if (controllerResetSuccessful)
                {
                    controllerResetSuccessful = DoControllerReboot();
                }
            }
            while (--allowedRetries > 0 && !controllerResetSuccessful);

            bool isProgrammingSuccessful = false;

            // Flashing runs only after a connect and reboot round succeeded, and only for files
            // with a ".hex" extension in any case; any other name returns false without erasing.
            isProgrammingSuccessful = controllerResetSuccessful
                && string.Equals(Path.GetExtension(softwareFileName), ".hex", StringComparison.OrdinalIgnoreCase)
                && ProcessHexRecordFile();

            // 15 Send disconnect command
            if (isProgrammingSuccessful)
            {
                // The worker's result is the disconnect send result, reached only after
                // programming succeeded.
                return SendDisconnect();
            }

            return false;
        }

        /// <summary>
        /// Returns at once; RunWorkerAsync throws if the worker is still busy with an earlier run,
        /// and the outcome arrives through ReprogrammingCompleted.
        /// </summary>
        public void DoReprogramming()
        {
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Encapsulate the DoSectorErase method
        /// </summary>
        /// <returns></returns>
        private bool ProcessHexRecordFile()
        {
            // The file is read in full before the erase, so a bad HEX file leaves the controller
            // as it was.
            uint fileDataLength, applicationDataLength;
            // applicationDataLength receives the largest non-empty data record, at least 16, and
            // fileDataLength the address span the image covers.
            if (!GetProgrammingFileLength(out applicationDataLength, out fileDataLength))
            {
                Log.Error("Unable to get the programming file length.");
                return false;
            }

            uint baseAddress;
            byte[] applicationData;
            // The image buffer starts at baseAddress, so buffer offset n is sent for device
            // address baseAddress plus n.
            if (!GetProgrammingFileData(out baseAddress, fileDataLength, out applicationData))
            {
                return false;
            }

            // Erasing happens only after both passes over the file succeeded.
            if (!DoSectorErase())
            {
                Log.Error("Sector erasing failed, aborting reprogramming.");
                // Abort programming
                return false;
            }

            // Rounds the block size down to a multiple of 4 and clamps it to 16..248. For example,
            // a largest record of 30 becomes 28, and one of 252 or 255 becomes 248.
            if ((applicationDataLength & 0x03) != 0)
            {
                applicationDataLength &= ~0x03u;
            }
            applicationDataLength = Math.Max(applicationDataLength, MinimumProgramDataRecordLength);
            applicationDataLength = Math.Min(applicationDataLength, MaximumProgramDataRecordLength);

            uint transferData = 0;

            // Set the right array size, in case the remaining data is only a few bytes.
            byte[] dataBlock = new byte[applicationDataLength];
            do
            {
                // Full blocks reuse dataBlock, while the remaining tail gets its own shorter array
                // so no stale bytes from the previous block are sent. For example, a 1004-byte
                // image with 248-byte blocks sends four full blocks and then one of 12 bytes.
                if (transferData + applicationDataLength <= applicationData.Length)
                {
                    Array.Copy(applicationData, transferData, dataBlock, 0, applicationDataLength);
                }
                else
                {
                    long lastPacketLength = applicationData.Length - transferData;
                    dataBlock = new byte[lastPacketLength];
                    Array.Copy(applicationData, transferData, dataBlock, 0, lastPacketLength);
                }

                int allowedRetries = 3;
                // SendProgrammingData already sends up to three times per call, so one block can
                // be sent up to nine times before the run aborts.
                while (!SendProgrammingData(baseAddress + transferData, dataBlock) && (--allowedRetries > 0))
                {
                    Log.Error("Failed to send programming data record with address {0} and length {1}",
                        transferData.ToString("X8"), applicationDataLength.ToString());
                }
                // Reaching zero means the last try failed too; a success on the third try leaves
                // one here.
                if (allowedRetries == 0)
                {
                    Log.Error("Failed to send all the data. Aborting...");
                    return false;
                }

                // transferData advances by the full block size even after the shorter last block,
                // which ends the loop because it then reaches or passes the image length.
                transferData += applicationDataLength;
                // Progress is a whole percentage of the image. For the 1004-byte example the
                // blocks report 24, 49, 74, 98 and then 123, which Math.Min caps at 100.
                long progress = transferData * 100 / applicationData.Length;
                worker.ReportProgress((int) Math.Min(progress, 100));
            } while (transferData < applicationData.Length);

            // The program-done command is sent only after every block was acknowledged, and its
            // reply decides ReprogrammingResult.
            if (!SendProgrammingDone())
            {
                Log.Error("Failed to send the programming completed message. Aborting...");
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Allocates the image buffer from the span found by GetProgrammingFileLength and fills it
        /// from the file in a second pass.
        /// </summary>
        private bool GetProgrammingFileData(out uint baseAddress, uint dataLength, out byte[] applicationData)
        {
            if ((dataLength & 0x03) != 0)
            {
                // The buffer length is rounded up to a multiple of 4, so a span of 1001 bytes
                // becomes 1004; the extra bytes stay 0xFF.
                dataLength = (dataLength & ~0x03u) + 4;
            }
            applicationData = new byte[dataLength];

            // A fresh stream reads the file from its start; an exception from opening it is not
            // caught here and ends the worker run.
            FileStream fileStream = new FileStream(softwareFileName, FileMode.Open, FileAccess.Read);
            StreamReader hexFileStream = new StreamReader(fileStream);

            // Every byte starts as 0xFF, so gaps between records and the rounding tail hold 0xFF,
            // the value IsEmptyDataRecord counts as empty.
            for (int i = 0; i <applicationData.Length; i++)
            {
                applicationData[i] = 0xFF;
            }

            if (!ReadApplicationHexFile(hexFileStream, ref applicationData, out baseAddress))
            {
                hexFileStream.Close();
                Log.Error("Failed to read the application HEX file.");
                return false;
            }

            // Intentionally not checking the CRC of the software in the file as the 
            // run-time controller has its own CRC running that we can compare to.
            
            hexFileStream.Close();

            return true;
        }

        /// <summary>
        /// First pass over the file, keeping no data. It finds the largest non-empty data record
        /// and the span from the lowest extended linear base address to the end of the highest
        /// non-empty data record.
        /// </summary>
        private bool GetProgrammingFileLength(out uint maxRecordSize, out uint dataLength)
        {
            FileStream fileStream = new FileStream(softwareFileName, FileMode.Open, FileAccess.Read);
            StreamReader hexFileStream = new StreamReader(fileStream);
            IntelHex hexCodec = new IntelHex();
            IntelHexStructure intelHex;

            uint extendedBaseAddress = 0;
            // Starts at uint.MaxValue so that Math.Min takes the first extended linear address
            // record's value.
            uint baseAddress = uint.MaxValue; 
            uint maxAddress = 0;

            bool endOfFileRecord = false;

            dataLength = 0;
            // The record size starts at the minimum block length, so a file of short records still
            // yields 16.
            maxRecordSize = MinimumProgramDataRecordLength;
            do
            {
                do
                {
                    // Reading continues while the codec returns no record with its no-record
                    // status, and stops at the first record or error.
                    intelHex = hexCodec.Read(hexFileStream);
                } while (intelHex == null && hexCodec.Status == HexStatusNoInput);

                if (hexCodec.Status == HexStatusSuccess)
                {
                    switch (intelHex.type)
                    {
                        case IntelHex.DATA_REC:
                            // All-0xFF records are skipped, so they neither raise the record size
                            // nor extend the span.
                            if (!intelHex.IsEmptyDataRecord())
                            {
                                maxRecordSize = (uint)Math.Max(maxRecordSize, intelHex.dataLen);
                                // maxAddress is the end address, one past the record's last byte.
                                maxAddress = (uint)Math.Max(maxAddress, (uint)(extendedBaseAddress + intelHex.address + intelHex.dataLen));
                            }
                            break;
                        case IntelHex.EOF_REC:
                            endOfFileRecord = true;
                            break;
                        case IntelHex.XTND_LIN_ADDR_REC:
                            // The first two data bytes form the upper 16 bits of a 32-bit address;
                            // for example, bytes 08 00 give 0x08000000.
                            extendedBaseAddress = ((uint)intelHex.data[0] << 24) + ((uint)intelHex.data[1] << 16);
                            baseAddress = Math.Min(baseAddress, extendedBaseAddress);
                            break;
                        default:
                            Log.Debug("HEX record of type {0} ignored.", intelHex.type.ToString());
                            break;
                    }
                }
                else if (hexCodec.Status != HexStatusNoInput)
                {
                    Log.Error("Hex file is not in the correct format. Failed with status {0}", hexCodec.Status.ToString());
                    hexFileStream.Close();
                    return false;
                }
            } while (!endOfFileRecord);

            hexFileStream.Close();

            // For example, an extended address record of 0x0800 followed by a 16-byte data record
            // at 0x0100 gives maxAddress 0x08000110 and a length of 0x110, or 272 bytes.
            dataLength = maxAddress - baseAddress;

            return true;
        }

        /// <summary>
        /// Second pass: copies each data record into data at its offset from the first extended
        /// linear base address found.
        /// </summary>
        private bool ReadApplicationHexFile(StreamReader hexFileStream, ref byte[] data, out uint baseAddress)
        {
            bool success = true;
            bool endOfFileRecord = false;

            IntelHex hexCodec = new IntelHex();
            IntelHexStructure intelHex;

            uint extendedBaseAddress = 0;

            // Make sure to retrieve the address only once.
            bool baseAddressInitialized = false;
            baseAddress = 0;

            do
            {
                do
                {
                    intelHex = hexCodec.Read(hexFileStream);
                } while ((intelHex == null) && (hexCodec.Status == HexStatusNoInput));

                if (hexCodec.Status == HexStatusSuccess)
                {
                    switch (intelHex.type)
                    {
                        case IntelHex.DATA_REC:
                            // Records that would end past the buffer are skipped instead of
                            // overrunning it.
                            if ((extendedBaseAddress + intelHex.address + intelHex.dataLen) <= data.Length)
                            {
                                Array.Copy(intelHex.data, 0, data, (extendedBaseAddress + intelHex.address), intelHex.dataLen);
                            }
                            // Ignoring the data that does not fit in the array provided.
                            break;
                        case IntelHex.EOF_REC:
                            endOfFileRecord = true;
                            break;
                        case IntelHex.XTND_LIN_ADDR_REC:
                            if (!baseAddressInitialized)
                            {
                                // The first extended linear address record fixes baseAddress;
                                // every later one is stored relative to it.
                                baseAddress = (uint)intelHex.data[0] << 24 | (uint)intelHex.data[1] << 16;
                                baseAddressInitialized = true;
                            }
                            // For example, a first record of 0x0800 sets baseAddress to 0x08000000
                            // and the offset to 0. A later 0x0801 gives an offset of 0x10000, so a
                            // data record at 0x0020 lands at buffer index 0x10020.
                            extendedBaseAddress = ((uint)intelHex.data[0] << 24 | (uint)intelHex.data[1] << 16) - baseAddress;
                            break;
                        default:
                            Log.Debug("HEX record of type {0} ignored.", intelHex.type.ToString());
                            break;
                    }
                }
                else if (hexCodec.Status != HexStatusNoInput)
                {
                    Log.Error("Reading Intel HEX file failed with status {0}", hexCodec.Status.ToString());
                    // A codec error ends the loop at once; the caller then closes the stream and
                    // returns false.
                    success = false;
                }
            } while (success && !endOfFileRecord);

            return success;
        }

        /// <summary>
        /// If we get a packet that we want, process it and signal that we received it.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="packetReceivedEventArgs"></param>
        private void ConnectionOnPacketReceived(IDeviceConnection device,
            PacketReceivedEventArgs packetReceivedEventArgs)
        {
            Log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name);

            //handle only events from our device
            if (device == connection)
            {
                // Compares against the filter the worker set for its current step; this handler
                // runs on the connection's thread while the worker waits.
                if (reprogrammingPacketFilterType.Contains(packetReceivedEventArgs.ReceivedPacket.Packet.Type))
                {
                    Log.Debug($"Packet Type {packetReceivedEventArgs.ReceivedPacket.Packet.Type} captured");
                    lastReceivedPacket = packetReceivedEventArgs.ReceivedPacket;
                    receiveEvent.Set();
                }
                else
                { 
                    Log.Debug($"Packet Type {packetReceivedEventArgs.ReceivedPacket.Packet.Type} ignored");
                }
            }
        }

        /// <summary>
        /// Send the connect message and wait for the response
        /// </summary>
        /// <returns>Indicating if the connect was successful</returns>
        private bool DoConnectOperation()
        {
            ConnectPacketFormatter packetFormatter = new ConnectPacketFormatter();
            packetFormatter.CreatePacket(connection.Address);
            // The connect packet carries ConnectKey as its data.
            packetFormatter.AddData(DeviceConstants.ConnectKey);
            packetFormatter.CompletePacket();
            // The filter is set before sending so the reply is not dropped for arriving early.
            reprogrammingPacketFilterType.Clear();
            reprogrammingPacketFilterType.Add(PacketType.ConnectResponse);

            Log.Info("Sending connect message");

            if (connection.Send(packetFormatter.Packet))
            {
                Status = ReprogrammingStatus.WaitingForConnectResponse;
                if (receiveEvent.Wait(ConnectTimeout))
                {
                    reprogrammingPacketFilterType.Clear();
                    if (lastReceivedPacket.Packet.Type == PacketType.ConnectResponse)
                    {
                        Log.Debug("received the connect response");
                        // Reset only after the response was taken, so the following step waits for
                        // its own reply.
                        receiveEvent.Reset();
                        Status = ReprogrammingStatus.Connected;
                        // The parser's value is cast directly to ConnectResultCode; only Success
                        // lets the run go on.
                        ConnectionResult =
                            (ConnectResultCode) ConnectionResultParser.GetResult(lastReceivedPacket.Packet);
                        // A rejected connect key is reported as key validation.
                        if (ConnectionResult == ConnectResultCode.KeyValidationFailed)
                        {
                            ReprogrammingResult = ReprogrammingResultCode.FailedKeyValidation;
                        }
                        // Other non-success codes return false without touching
                        // ReprogrammingResult, which keeps its earlier value.
                        return (ConnectionResult == ConnectResultCode.Success);
                    }
                    else
                    {
                        Log.Error("Wrong packet type received from the device.");
                    }
                }
                else
                {
                    ReprogrammingResult = ReprogrammingResultCode.FailedTimeout;
                    Log.Error("receiveEvent.Wait returned false");
                }
                Log.Error("The connect result attempt failed.");
                // A failed wait or a wrong reply marks Status as ConnectFailed; a failed send
                // below leaves Status unchanged.
                Status = ReprogrammingStatus.ConnectFailed;
                return false;
            }
            else
            {
                Log.Error("Transmission failed");
                return false;
            }
        }

        /// <summary>
        /// Send the command to reboot the controller and wait for the controller to send a connect message
        /// </summary>
        /// <returns>Indicating if the reboot is successful</returns>
        private bool DoControllerReboot()
        {
            Log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name);

            RebootPacketFormatter packetFormatter = new RebootPacketFormatter();
            packetFormatter.CreatePacket(connection.Address);
            packetFormatter.CompletePacket();
            reprogrammingPacketFilterType.Clear();
            // After the reboot command the controller is expected to send a ConnectResponse once
            // it is back, so the filter accepts only that type.
            reprogrammingPacketFilterType.Add(PacketType.ConnectResponse);

            if (connection.Send(packetFormatter.Packet))
            {
                Status = ReprogrammingStatus.WaitingForDeviceReboot;
                // The reboot response may take 1 second or more, wait for it
                if (receiveEvent.Wait(RebootTimeout))
                {
                    reprogrammingPacketFilterType.Clear();
                    if (lastReceivedPacket.Packet.Type == PacketType.ConnectResponse)
                    {
                        Log.Debug("received the reboot response (ConnectResponse)");
                        receiveEvent.Reset();
                        Status = ReprogrammingStatus.Connected;
                        ConnectionResult =
                            (ConnectResultCode)ConnectionResultParser.GetResult(lastReceivedPacket.Packet);
                        if (ConnectionResult != ConnectResultCode.Success)
                        {
                            // Any non-success code from the rebooted controller is reported as a
                            // reboot failure.
                            ReprogrammingResult = ReprogrammingResultCode.FailedReboot;
                        }
                        return (ConnectionResult == ConnectResultCode.Success);
                    }
                    Log.Warn("Waiting on the packet type ConnectResponse, received {0} instead", lastReceivedPacket.Packet.Type);
                }
                else
                {
                    ReprogrammingResult = ReprogrammingResultCode.FailedTimeout;
                    Log.Debug("receiveEvent.Wait(RebootTimeout) failed");
                }

                Log.Error("The connect result attempt failed.");
                Status = ReprogrammingStatus.ConnectFailed;
                return false;
            }
            else
            {
                Log.Error("Transmission failed");
                return false;
            }
        }

        /// <summary>
        /// Sends a sector erase command and waits for the answer
        /// </summary>
        /// <returns></returns>
        private bool DoSectorErase()
        {
            Log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name);

            SectorEraseFormatter packetFormatter = new SectorEraseFormatter();
            packetFormatter.CreatePacket(connection.Address);
            // NOTE: do NOT erase sector 0, we must keep the bootloader in it's location in case there is a programming error
            // erase sector 4 (Main App) and sector 5 (storage)
            packetFormatter.AddData(new byte[] { DeviceConstants.ApplicationSector1, DeviceConstants.ApplicationSector2 });
            packetFormatter.CompletePacket();
            reprogrammingPacketFilterType.Clear();
            // Only the erase reply is accepted while waiting.
            reprogrammingPacketFilterType.Add(PacketType.SectorEraseResponse);

            if (connection.Send(packetFormatter.Packet))
            {
                // The sector erase response may take 5 seconds or more, wait for it
                if (receiveEvent.Wait(SectorEraseTimeout))
                {
                    reprogrammingPacketFilterType.Clear();
                    // Here the event is reset before the type check, so the next step starts
                    // unsignalled whatever the reply was.
                    receiveEvent.Reset();
                    if (lastReceivedPacket.Packet.Type == PacketType.SectorEraseResponse)
                    {
                        EraseSectorResultCode result =
                            SectorEraseResultParser.GetResult(lastReceivedPacket.Packet);
                        // A failed erase ends the run in ProcessHexRecordFile before any data is
                        // sent.
                        if (result != EraseSectorResultCode.Success)
                        {
                            Log.Error("Erase sector failed with result " + result.ToString());
                            ReprogrammingResult = ReprogrammingResultCode.FailedEraseSector;
                        }
                        return (result == EraseSectorResultCode.Success);
                    }
                    else
                    {
                        string packetTypeString = PacketType.GetPacketTypeString(lastReceivedPacket.Packet.Type);
                        Log.Error("Received incorrect packet type " + lastReceivedPacket.Packet.Type + " " +
                                           packetTypeString);
                    }
                }
                else
                {
                    ReprogrammingResult = ReprogrammingResultCode.FailedTimeout;
                    Log.Error("receiveEvent.Wait(SectorEraseTimeout) returned false");
                }
            }
            else
            {
                Log.Error("Transmission of the packet failed");
            }
            return false;
        }

        /// <summary>
        /// Sends one block and waits for its acknowledgement. The packet holds the 4-byte address,
        /// in the byte order BitConverter uses on this machine, followed by the block bytes.
        /// </summary>
        private bool SendProgrammingData(uint address, byte[] data)
        {
            Log.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name);

            ProgrammingDataFormatter packetFormatter = new ProgrammingDataFormatter();
            packetFormatter.CreatePacket(connection.Address);
            packetFormatter.AddData(BitConverter.GetBytes(address));
            packetFormatter.AddData(data);
            packetFormatter.CompletePacket();

            Status = ReprogrammingStatus.TransmittingData;

            reprogrammingPacketFilterType.Clear();
            reprogrammingPacketFilterType.Add(PacketType.ProgramDataResponse);

            // At most three sends. The loop repeats after a failed send or a timeout while retries
            // goes from 3 to 2 to 1, and stops once a response arrived or retries reaches 0.
            int retries = 3;
            bool receivedResponse = false;
            do
            {
                if (connection.Send(packetFormatter.Packet))
                {
                    Status = ReprogrammingStatus.WaitingForProgramDataResponse;

                    if (receiveEvent.Wait(ProgrammingDataTimeout))
                    {
                        receivedResponse = true;
                    }
                    else
                    {
                        // A timeout records FailedTimeout even if a later attempt succeeds; a
                        // successful program-done reply replaces it with Success at the end.
                        ReprogrammingResult = ReprogrammingResultCode.FailedTimeout;
                        Log.Error("Timed out waiting for the program data response packet.");
                    }
                }
                else
                {
                    Log.Error("Failed to transmit the program data packet.");
                }
                // do it again if we have not already received the expected response
            } while (--retries > 0 && !receivedResponse);

            // clear the packet filter and the event wait state
            reprogrammingPacketFilterType.Clear();
            // The filter and event are cleared whatever the outcome, so a late reply to this block
            // cannot release the next block's wait.
            receiveEvent.Reset();

            if (receivedResponse)
            {
                if (lastReceivedPacket.Packet.Type == PacketType.ProgramDataResponse)
                {
                    byte result = ProgrammingDataResponseParser.GetResultCode(lastReceivedPacket.Packet);
                    // Any result byte other than Success fails the block; a value not defined in
                    // ProgramDataResultCode is logged in hex.
                    if (result != (byte) ProgramDataResultCode.Success)
                    {
                        if (Enum.IsDefined(typeof(ProgramDataResultCode), (int)result))
                        {
                            Log.Error("Program data failed with result code {0}",
                                ((ProgramDataResultCode) result).ToString());
                        }
                        else
                        {
                            Log.Error("Program data failed with unknown result {0}", result.ToString("X2"));
                        }
                        ReprogrammingResult = ReprogrammingResultCode.FailedDataWrite;
                    }
                    return (result == (byte)ProgramDataResultCode.Success);
                }
                else
                {
                    string packetTypeString = PacketType.GetPacketTypeString(lastReceivedPacket.Packet.Type);
                    Log.Error("Received incorrect packet type {0} {1}", lastReceivedPacket.Packet.Type, packetTypeString);
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the controller to finish programming and records the outcome in
        /// ReprogrammingResult; this is the only method that sets it to Success.
        /// </summary>
        private bool SendProgrammingDone()
        {
            Log.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name);

            ProgrammingDoneFormatter packetFormatter = new ProgrammingDoneFormatter();
            packetFormatter.CreatePacket(connection.Address);
            packetFormatter.CompletePacket();

            Status = ReprogrammingStatus.TransmittingData;          
            reprogrammingPacketFilterType.Clear();
            reprogrammingPacketFilterType.Add(PacketType.ProgramDoneResponse);

            if (connection.Send(packetFormatter.Packet))
            {
                // The program-done reply shares ProgrammingDataTimeout with the data blocks; there
                // is no separate timeout for it.
                Status = ReprogrammingStatus.WaitingForProgramDoneResponse;

                // this could take about 3 seconds or more
                if (receiveEvent.Wait(ProgrammingDataTimeout))
                {
                    reprogrammingPacketFilterType.Clear();
                    receiveEvent.Reset();
                    if (lastReceivedPacket.Packet.Type == PacketType.ProgramDoneResponse)
                    {
                        byte resultCode = ProgrammingDoneResponseParser.GetResultCode(lastReceivedPacket.Packet);
                        if (resultCode == (byte)ProgramDoneResultCode.Success)
                        {
                            ReprogrammingResult = ReprogrammingResultCode.Success;
                            Log.Info("Programming was successful.");
                            return true;
                        }
                        else
                        {
                            // A defined code the switch lists is mapped to its result, and a
                            // defined code the switch does not list leaves ReprogrammingResult as
                            // it was. An undefined code becomes FailedUnknown.
                            if (Enum.IsDefined(typeof(ProgramDoneResultCode), (int)resultCode))
                            {
                                ProgramDoneResultCode programDoneResult = (ProgramDoneResultCode) resultCode;
                                switch (programDoneResult)
                                {
                                    case ProgramDoneResultCode.Success:
                                        ReprogrammingResult = ReprogrammingResultCode.Success;
                                        break;
                                    case ProgramDoneResultCode.CrcFailed:
                                        ReprogrammingResult = ReprogrammingResultCode.FailedCrcFailed;
                                        break;
                                    case ProgramDoneResultCode.HardwarePlatformWrong:
                                        ReprogrammingResult = ReprogrammingResultCode.FailedWrongPlatform;
                                        break;
                                }
                                Log.Error("Program done failed with result code {0}", programDoneResult.ToString());
                            }
                            else
                            {
                                ReprogrammingResult = ReprogrammingResultCode.FailedUnknown;
                                Log.Error("Program done failed with unknown result {0}", resultCode.ToString("X2"));
                            }
                        }
                        return false;
                    }
                    else
                    {
                        string packetTypeString = PacketType.GetPacketTypeString(lastReceivedPacket.Packet.Type);
                        Log.Error("Received incorrect packet type {0} {1}", lastReceivedPacket.Packet.Type, packetTypeString);
                    }
                }
                else
                {
                    ReprogrammingResult = ReprogrammingResultCode.FailedTimeout;
                    Log.Error("receiveEvent.Wait(ProgrammingDataTimeout) returned false");
                }
            }
            else
            {
                Log.Error("Transmission of the packet failed");
            }
            return false;
        }

        /// <summary>
        /// No reply is awaited. Status becomes Completed only when the send itself worked, and the
        /// send result becomes the worker's result.
        /// </summary>
        private bool SendDisconnect()
        {
            Log.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name);

            DisconnectPacketFormatter packetFormatter = new DisconnectPacketFormatter();
            packetFormatter.CreatePacket(connection.Address);
            packetFormatter.CompletePacket();

            Status = ReprogrammingStatus.SendingDisconnect;
            if (connection.Send(packetFormatter.Packet))
            {
                Status = ReprogrammingStatus.Completed;                
                return true;
            }
            else
            {
                Log.Error("Transmission of the packet failed");
            }
            return false;
        }

        /// <summary>
        /// Bounds for the block size in ProcessHexRecordFile; the minimum is also the starting
        /// record size in GetProgrammingFileLength.
        /// </summary>
        private readonly uint MinimumProgramDataRecordLength = 16;
        private readonly uint MaximumProgramDataRecordLength = 248;

        /// <summary>
        /// Names for the codec's status values, used by both passes over the file.
        /// </summary>
        private const int HexStatusSuccess = IntelHex.HEX_STATUS_OK;
        private const int HexStatusNoInput = IntelHex.HEX_STATUS_NO_RECORD;
    }

    /// <summary>
    /// Extension helpers for records parsed by IntelHex.
    /// </summary>
    public static class HexRecordExtensions
    {
        /// <summary>
        /// Checks if the data record is empty and therefore should be ignored.
        /// </summary>
        /// <param name="record">Hex file data structure that was parsed by IntelHex.cs</param>
        /// <returns></returns>
        public static bool IsEmptyDataRecord(this IntelHexStructure record)
        {
            // Only data records can be empty; every other type returns false.
            if (record.type != IntelHex.DATA_REC)
            {
                return false;
            }

            // A record with no data bytes, or with only 0xFF bytes, counts as empty; any other
            // byte value makes it non-empty.
            bool empty = true;
            for (int i = 0; i < record.dataLen; i++)
            {
                if (record.data[i] != 0xFF)
                {
                    empty = false;
                    break;
                }

            }
            return empty;
        }
    }
}

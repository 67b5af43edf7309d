namespace ControllerTools.FileOperations
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    using ControllerTools.Common.Device;
    using ControllerTools.Communication;

    using NLog;

    /// <summary>
    /// The file service.
    /// </summary>
    [CLSCompliant(false)]
    public class FileService : IDisposable
    {
        /// <summary>
        /// The maximum file name length.
        /// </summary>
        public const int MaximumFileNameLength = 32;

        /// <summary>
        /// The default operation timeout.
        /// </summary>
        public const int DefaultOperationTimeout = 5000;

        /// <summary>
        /// The maximum file data length per packet.
        /// </summary>
        private const int MaxFileDataLength = 1700;

        /// <summary>
        /// The log.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);

        /// <summary>
        /// The receive event.
        /// </summary>
        private readonly ManualResetEventSlim receiveEvent;

        /// <summary>
        /// The connection.
        /// </summary>
        private IDeviceConnection connection;

        /// <summary>
        /// The last received packet.
        /// </summary>
        private ReceivedPacket lastReceivedPacket;

        /// <summary>
        /// The file operation.
        /// </summary>
        private FileOperation fileOperation;

        /// <summary>
        /// Gets or sets the operation timeout.
        /// </summary>
        public int OperationTimeout { get; set; }

        /// <summary>
        /// Gets the operation result.
        /// </summary>
        public FileOperationResultCode OperationResult { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileService"/> class. Creates a new stream transfer
        /// object using the passed reference to a device connection
        /// </summary>
        /// <param name="targetConnection">
        /// The target Connection.
        /// </param>
        public FileService(IDeviceConnection targetConnection)
        {
            this.connection = targetConnection;
            // The timeout is in milliseconds, as passed to the event wait in TransmitPacket, so
            // the default is five seconds.
            this.OperationTimeout = DefaultOperationTimeout;
            this.receiveEvent = new ManualResetEventSlim(false);
        }

        /// <summary>
        /// Initializes the file transfer object and reserves the underlying connection for file transfer
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool Initialize()
        {
            // reserve the connection for the file transfer
            this.connection.LockBus();

            // attach to the packet received events for the connection object
            this.connection.PacketReceived += this.ConnectionOnPacketReceived;

            return false;
        }

        /// <summary>
        /// Reads a file from a device to the host file system
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="filePathOnDevice">
        /// The file path on device.
        /// </param>
        /// <param name="filePathOnHost">
        /// The file path on host.
        /// </param>
        /// <param name="fileSize">
        /// The file size.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool ReadFile(object sender, string filePathOnDevice, string filePathOnHost, uint fileSize)
        {
            bool result = true;
            FileStream outStream = null;
            bool transferComplete = false;
            BackgroundWorker worker = sender as BackgroundWorker;

            // Stays OpenFileRead for the whole transfer, so the open, read-data and close
            // responses all pass the receive filter as a file operation or file read response.
            // Setting it before the first request keeps the open response from being dropped.
            this.fileOperation = FileOperation.OpenFileRead;

            // If the host file can't be created, the FileStream constructor throws first, and the
            // outer catch returns false before any request reaches the device.
            try
            {
                // open the output file for writing
                using (outStream = new FileStream(filePathOnHost, FileMode.Create, FileAccess.Write))
                {
                    // signal progress at the start of the reception
                    if (worker != null)
                    {
                        worker.ReportProgress(0);
                    }

                    // request the open file for reading
                    if (result)
                    {
                        result = this.RequestOpenFileForReading(filePathOnDevice);
                    }

                    // process the file data until the file is transferred completely with a stop on an error
                    if (result)
                    {
                        try
                        {
                            do
                            {
                                ArraySegment<byte> tempSegment = this.RequestReadFile();
                                // An empty data block marks the end of the file. Writing it
                                // changes nothing, and the loop exits after the progress report.
                                transferComplete = tempSegment.Count == 0;
                                outStream.Write(tempSegment.Array, tempSegment.Offset, tempSegment.Count);

                                // An expected size of zero gives no percentage to report.
                                if (worker != null && fileSize != 0)
                                {
                                    // Percentage of the expected size, e.g. 3400 of 4000 bytes
                                    // gives 85. ReportProgress requires WorkerReportsProgress to
                                    // be enabled on the worker.
                                    worker.ReportProgress((int)((outStream.Length * 100) / fileSize));
                                }
                            }
                            while (!transferComplete && !(worker != null && worker.CancellationPending));
                        }
                        catch (IOException e)
                        {
                            result = false;
                            Log.Error(e, "Data write error.");
                        }
                    }

                    // Cancellation is returned as failure, but the device file is still closed
                    // below.
                    if (worker != null && worker.CancellationPending)
                    {
                        result = false;
                    }

                    // close the file
                    result &= this.RequestCloseFile();

                    return result;
                }
            }
            catch (IOException e)
            {
                Log.Error(e, "File open error");
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the speficied file from the host to the passed filename on the device
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="filePathOnDevice">
        /// The file path on device.
        /// </param>
        /// <param name="filePathOnHost">
        /// The file path on host.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool WriteFile(object sender, string filePathOnDevice, string filePathOnHost)
        {
            bool result = true;
            FileStream fileStream = null;

            // this is a fairly weak assumption, as the return frame will be bloated with ID information
            // when all the other MCP features are turned on
            int packetLength = MaxFileDataLength;

            byte[] buffer = null;

            int totalBytesRead = 0;

            BackgroundWorker worker = sender as BackgroundWorker;

            // Stays OpenFileWrite through the open, every chunk and the close, so each response
            // passes the receive filter as a file operation or file write response.
            this.fileOperation = FileOperation.OpenFileWrite;

            try
            {
                // open the file
                using (fileStream = new FileStream(filePathOnHost, FileMode.Open, FileAccess.Read))
                {
                    buffer = new byte[MaxFileDataLength];
                    // The first chunk is read before the device file is opened, so a host read
                    // error fails the call before any request is sent.
                    packetLength = fileStream.Read(buffer, 0, MaxFileDataLength);

                    // signal progress at the start of the transmission
                    if (worker != null)
                    {
                        worker.ReportProgress(0);
                    }

                    // request the open file for writing
                    if (result)
                    {
                        result = this.RequestOpenFileForWriting(filePathOnDevice);
                    }

                    if (result)
                    {
                        // process the file data until the file is transferred compleetly with a stop on an error
                        while (result && packetLength != 0)
                        {
                            try
                            {
                                // Only the last chunk can be short. Shrinking the buffer makes the
                                // packet carry just the bytes read, so a 4000-byte file goes out
                                // as 1700, 1700 and 600 bytes.
                                if (packetLength < MaxFileDataLength)
                                {
                                    Array.Resize(ref buffer, packetLength);
                                }

                                // A rejected chunk ends the loop after this pass, and the device
                                // file is still closed.
                                result = this.RequestWriteFile(buffer);

                                totalBytesRead += packetLength;

                                if (worker != null)
                                {
                                    // E.g. 1700 of 4000 bytes gives 42. The loop never runs for an
                                    // empty file, so the length is never zero here.
                                    worker.ReportProgress((int)(totalBytesRead * 100L / fileStream.Length));
                                }

                                // A fresh full-size buffer is needed because the previous one may
                                // have been shrunk.
                                buffer = new byte[MaxFileDataLength];
                                packetLength = fileStream.Read(buffer, 0, MaxFileDataLength);
                            }
                            catch (IOException e)
                            {
                                result = false;
                                Log.Error(e, "Data file read error.");
                            }
                        }
                    }

                    // close the file
                    result &= this.RequestCloseFile();

                    return result;
                }
            }
            catch (IOException e)
            {
                Log.Error(e, "Data file open error.");
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes the specified file from the device file systeme
        /// </summary>
        /// <param name="filePathOnDevice">
        /// The file path on device.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool RemoveFile(string filePathOnDevice)
        {
            bool result = false;
            IList<byte> returnList = null;

            var removeFileRequest = new RemoveFileRequestFormatter();

            // create the packet
            removeFileRequest.CreatePacket(this.connection.Address);

            removeFileRequest.FileName = filePathOnDevice;

            removeFileRequest.CompletePacket();

            // Must be set before transmitting, otherwise the file operation response is filtered out
            // and the request waits until the timeout.
            this.fileOperation = FileOperation.RemoveFile;

            if (this.TransmitPacket(removeFileRequest.Packet))
            {
                returnList = this.lastReceivedPacket.Packet.GetPayload();
                // Status byte 0 means the device accepted the removal. A send failure or timeout
                // returns false.
                result = returnList[0] == 0;
            }

            return result;
        }

        /// <summary>
        /// Lists a directory on the device
        /// </summary>
        /// <returns>
        /// The directory listing.
        /// </returns>
        public IList<ControllerFileInformation> ListDirectory()
        {
            var returnFileInformation = new List<ControllerFileInformation>();
            IList<ControllerFileInformation> resultFileInformation = null;
            IList<byte> returnList = null;
            bool operationStatus = false;
            bool queryForMore = false;

            // list a directory request
            // the first payload byte indicates whether another packet follows
            var listRequest = new DirectoryListRequestFormatter();

            // create the packet
            listRequest.CreatePacket(this.connection.Address);

            listRequest.CompletePacket();

            this.fileOperation = FileOperation.DirectoryListing;

            do
            {
                operationStatus = false;
                // The same request packet is sent again for each further batch. A send failure or
                // timeout ends the loop and returns the entries gathered so far, never null.
                if (this.TransmitPacket(listRequest.Packet))
                {
                    returnList = this.lastReceivedPacket.Packet.GetPayload();
                    // 0x00 marks the last listing packet and 0x07 means more follow. Any other
                    // status adds nothing and ends the loop.
                    if (returnList[0] == (byte)FileOperationResultCode.Success || returnList[0] == (byte)FileOperationResultCode.FileListingNotComplete)
                    {
                        resultFileInformation = DirectoryListingParser.GetDirectoryListing(
                            this.lastReceivedPacket.Packet);

                        // A null parse result counts as failure and stops further requests.
                        if (resultFileInformation != null)
                        {
                            operationStatus = true;
                            returnFileInformation.AddRange(resultFileInformation);
                        }
                    }

                    // make one more request if the byte received has the flag = 7 (DIR_MPC_FILEMANAGER_MOREFILES)
                    queryForMore = returnList[0] == (byte)FileOperationResultCode.FileListingNotComplete;
                }
            }
            while (operationStatus && queryForMore);

            return returnFileInformation;
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing stops the connection from calling into this instance after the
                // event below is disposed.
                this.connection.PacketReceived -= this.ConnectionOnPacketReceived;

                if (this.receiveEvent != null)
                {
                    this.receiveEvent.Dispose();
                }
            }
        }

        /// <summary>
        /// The connection on packet received.
        /// </summary>
        /// <param name="device">
        /// The device.
        /// </param>
        /// <param name="packetReceivedEventArgs">
        /// The packet received event args.
        /// </param>
        private void ConnectionOnPacketReceived(IDeviceConnection device, PacketReceivedEventArgs packetReceivedEventArgs)
        {
            byte packetType = packetReceivedEventArgs.ReceivedPacket.Packet.Type;
            bool removeFileOp = false;
            bool listFileOp = false;
            bool openForWriteOp = false;
            bool openForReadOp = false;

            // guard against cross traffic
            if (device == this.connection)
            {
                // filter the packets for the file service types only
                // file deletion response
                removeFileOp = FileOperation.RemoveFile == this.fileOperation && PacketType.FileOperationResponse == packetType;

                // directory listing response
                listFileOp = this.fileOperation == FileOperation.DirectoryListing && PacketType.FileOperationResponse == packetType;

                // for open response, filtering the file operation response by the currently active command is required
                openForWriteOp = FileOperation.OpenFileWrite == this.fileOperation && (PacketType.FileOperationResponse == packetType || PacketType.FileWriteResponse == packetType);

                // the open read response needs a file read response as well
                openForReadOp = FileOperation.OpenFileRead == this.fileOperation && (PacketType.FileOperationResponse == packetType || PacketType.FileReadResponse == packetType);

                // The file operation response is shared by several replies, so only the current file operation decides
                // which request it answers. Other packet types are ignored, and the waiter keeps
                // waiting until the timeout.
                if (removeFileOp || listFileOp || openForWriteOp || openForReadOp)
                {
                    // The packet is stored before the event is set, so the waiting thread finds it
                    // once Wait returns true.
                    this.lastReceivedPacket = packetReceivedEventArgs.ReceivedPacket;
                    if (this.lastReceivedPacket != null)
                    {
                        this.receiveEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// The transmit packet.
        /// </summary>
        /// <param name="packet">
        /// The packet.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool TransmitPacket(Packet packet)
        {
            bool result = false;

            // Clearing the last packet and resetting the event before sending keeps a response
            // left over from an earlier request from being taken as the answer to this one.
            this.lastReceivedPacket = null;

            this.receiveEvent.Reset();

            // send the packet and wait for the matching response
            if (this.connection.Send(packet))
            {
                // Returns false when the timeout elapses without a matching response. The event is
                // only set once a packet is stored, so the null check only matters if the field is
                // cleared elsewhere.
                if (this.receiveEvent.Wait(this.OperationTimeout))
                {
                    if (this.lastReceivedPacket != null)
                    {
                        result = true;
                    }
                }
                else
                {
                    Log.Info("Receive wait timed out");
                }
            }
            else
            {
                Log.Info("Connection send packet is false");
            }

            return result;
        }

        /// <summary>
        /// The request open file for reading.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool RequestOpenFileForReading(string filePath)
        {
            bool result = false;

            // open read request
            var openFileReadRequest = new OpenReadFormatter();
            IList<byte> returnList = null;

            // create the packet
            openFileReadRequest.CreatePacket(this.connection.Address);

            openFileReadRequest.FileName = filePath;

            // close out and compute the CRC
            openFileReadRequest.CompletePacket();

            if (this.TransmitPacket(openFileReadRequest.Packet))
            {
                // process the results, should be ok to cast here
                returnList = this.lastReceivedPacket.Packet.GetPayload();
                result = returnList[0] == 0; //// 0 = success, anything else is false
            }

            return result;
        }

        /// <summary>
        /// The request open file for writing.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool RequestOpenFileForWriting(string filePath)
        {
            bool result = false;

            // open write request
            var openFileWriteRequest = new OpenWriteFormatter();
            IList<byte> returnList = null;

            // create the packet
            openFileWriteRequest.CreatePacket(this.connection.Address);

            openFileWriteRequest.FileName = filePath;

            // close out and compute the CRC
            openFileWriteRequest.CompletePacket();

            if (this.TransmitPacket(openFileWriteRequest.Packet))
            {
                // process the results, should be ok to cast here
                returnList = this.lastReceivedPacket.Packet.GetPayload();
                result = returnList[0] == 0; //// 0 = success, anything else is false
            }

            return result;
        }

        /// <summary>
        /// The request read file.
        /// </summary>
        /// <returns>
        /// The <see cref="ArraySegment"/>.
        /// </returns>
        private ArraySegment<byte> RequestReadFile()
        {
            // this doesn't return a status but a byte array
            var readFileRequest = new FileReadFormatter();

            // create the packet
            readFileRequest.CreatePacket(this.connection.Address);

            // close out and compute the CRC
            readFileRequest.CompletePacket();

            if (this.TransmitPacket(readFileRequest.Packet))
            {
                ArraySegment<byte> returnPayload = this.lastReceivedPacket.Packet.GetPayload();
                // The cast indexes the segment relative to its Offset, so this reads the status
                // byte and not the start of the backing array.
                if (((IList<byte>)returnPayload)[0] == 0)
                {
                    // The first payload byte is the status and the rest is file data. A 1701-byte
                    // payload yields 1700 data bytes. A payload holding only the status byte
                    // yields an empty segment, which ends the transfer.
                    return new ArraySegment<byte>(returnPayload.Array, returnPayload.Offset + 1, returnPayload.Count - 1);
                }
            }

            // Reached on a send failure, a timeout or a nonzero status. ReadFile catches this as a
            // data error, stops reading and still closes the device file.
            throw new IOException("Can not read file data from device.");
        }

        /// <summary>
        /// The request write file.
        /// </summary>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool RequestWriteFile(byte[] buffer)
        {
            bool result = false;

            // file write request
            var writeFileRequest = new FileWriteFormatter();
            IList<byte> returnList = null;

            // create the packet
            writeFileRequest.CreatePacket(this.connection.Address);

            writeFileRequest.SetData(buffer);

            // close out and compute the CRC
            writeFileRequest.CompletePacket();

            if (this.TransmitPacket(writeFileRequest.Packet))
            {
                // process the results, should be ok to cast here
                returnList = this.lastReceivedPacket.Packet.GetPayload();
                result = returnList[0] == 0; //// 0 = success, anything else is false
            }

            return result;
        }

        /// <summary>
        /// The request close file.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool RequestCloseFile()
        {
            bool result = false;

            // close request
            var closeRequest = new CloseFormatter();
            IList<byte> returnList = null;

            // create the packet
            closeRequest.CreatePacket(this.connection.Address);

            // close out and compute the CRC
            closeRequest.CompletePacket();

            if (this.TransmitPacket(closeRequest.Packet))
            {
                // process the results, should be ok to cast here
                returnList = this.lastReceivedPacket.Packet.GetPayload();
                result = returnList[0] == 0; //// 0 = success, anything else is false
            }

            return result;
        }
    }
}

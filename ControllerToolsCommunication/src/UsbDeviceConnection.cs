using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using ControllerTools.Common.Device;
using FTD2XX_NET;
using NLog;

namespace ControllerTools.Communication
{
	/// <summary>
	/// Wraps one FTDI D2XX device: packets are written directly, and a background worker reads
	/// bytes into a ring buffer, reframes packets and routes them by source address.
	/// </summary>
	public class UsbDeviceConnection : IDeviceConnection
	{
		private static readonly Logger Log = LogManager.GetLogger("UsbSerialDeviceConnection");
		private static readonly Logger PacketLog = LogManager.GetLogger("USB");

		private const ushort MinimumPacketSize = Packet.HeaderSize;
		private const int LogPacketType = 6;
		private const int DeviceInfoPacketType = PacketType.DeviceInfoResponse;
		private const int DebugPacketType = PacketType.DebugMessage;

		private readonly FTDI deviceConnection;

		private FTDI.FT_STATUS lastStatus;
		private System.ComponentModel.BackgroundWorker receiver;

        /// <summary>
        /// Reads are capped at the free space in this buffer, so a burst larger than 4000 bytes is
        /// taken over several loop passes.
        /// </summary>
        private CircularBuffer receiveQueue = new CircularBuffer(4000);
        /// <summary>
        /// Collects printable bytes that failed packet validation until a line feed turns them into
        /// a debug message.
        /// </summary>
        private List<byte> discardedBytes = new List<byte>();

		/// <summary>
		/// Maps each filter to the connection that receives packets it accepts; the first matching
		/// filter wins.
		/// </summary>
		private Dictionary<IPacketFilter, IDeviceConnection> filters;

		public UsbDeviceConnection(FTDI deviceConnection)
		{
			this.ControllerInformation = new PelsalixController();
		    this.deviceConnection = deviceConnection;
			this.lastStatus = FTDI.FT_STATUS.FT_OK;
			this.receiver = new System.ComponentModel.BackgroundWorker{WorkerSupportsCancellation = true};
			filters = new Dictionary<IPacketFilter, IDeviceConnection>();
		}

        public void Dispose()
        {
            receiver.CancelAsync();

            if (deviceConnection != null)
                deviceConnection.Dispose();
        }

	    public event PacketReceivedEventHandler PacketReceived;
		public event DebugMessageReceivedEventHandler DebugMessageReceived;
		public event PacketReceivedEventHandler UnroutedPacketReceived;

		public byte Address { get; private set; }
		public PelsalixController ControllerInformation { get; set; }
		public DateTime LastReceived { get; set; }
		
		public FTDI Ftdi
		{
			get { return this.deviceConnection; }
		}

		public FTDI.FT_STATUS LastStatus
		{
			get { return this.lastStatus; }
		}

        /// <summary>
        /// Sends a stop packet to the controller, causing it to reject communication attempts
        /// </summary>
        public void LockBus()
        {
            this.Send(DeviceConstants.UsbLockKey);
        }

		/// <summary>
		/// Open a connection to the device using a serial number
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public bool Open(params object[] args)
		{
			if (args.Length == 0)
				throw new ArgumentException("Expected the device serial number for args[0]");

			// A non-string first argument becomes null here rather than throwing.
			this.lastStatus = this.deviceConnection.OpenBySerialNumber(args[0] as string);
			if (this.lastStatus == FTDI.FT_STATUS.FT_OK)
			{
				// For this connection mode:
				// * number of stop bits should be 2
				// * number of bits in a frame should be 8
				// * speed should be 115200 baud

				this.lastStatus = this.deviceConnection.SetBaudRate(115200);
				if (this.lastStatus == FTDI.FT_STATUS.FT_OK)
				{
					// Eight data bits, two stop bits, parity argument 1; the baud rate must
					// succeed first or this step is skipped.
					this.lastStatus = this.deviceConnection.SetDataCharacteristics(8, 2, 1);
					return this.lastStatus == FTDI.FT_STATUS.FT_OK;
				}
			}
			return false;
		}

		public SlaveDeviceConnection CreateSlaveConnection(byte slaveAddress)
		{
			return new UsbSlaveDeviceConnection(this, slaveAddress);
		}

		public bool Send(byte[] data)
		{
			uint amountWritten = 0;
			// The write's own status is returned; the receiver may replace lastStatus meanwhile.
			var status = this.deviceConnection.Write(data, data.Length, ref amountWritten);
			this.lastStatus = status;
			return status == FTDI.FT_STATUS.FT_OK;
		}

		public bool Read( byte[] data)
		{
			throw new NotSupportedException();
		}

		public bool Read(byte[] data, uint readCount)
		{
			// Only the sizing check is done; this overload never reads and always returns false.
			if (readCount < data.Length)
				throw new Exception("Invalid buffer sizing (big problem)");
			return false;
		}

        public bool Send(Packet data)
        {
            PacketLog.Debug("Sending packet {0}", data.ToString());
            var dataSegment = data.GetCompletePortion();
            uint count = 0;
            // Only the complete portion of the packet's segment is written, not the whole backing
            // array.
            var status = this.deviceConnection.Write(dataSegment.Array, dataSegment.Count, ref count);
            this.lastStatus = status;
            return status == FTDI.FT_STATUS.FT_OK;
        }

        public void StartReceiver()
        {
			// Each call adds another handler, and RunWorkerAsync throws if the worker is already
			// running, so call this once.
			this.receiver.DoWork += receiver_DoWork;
			this.receiver.RunWorkerAsync();
        }

		public void RegisterFilter(IPacketFilter filter, IDeviceConnection redirectReceiver)
		{
			// Dictionary.Add throws if the same filter is registered twice. The receiver walks the
			// filters under the same lock.
			lock (filters)
			{
				filters.Add(filter, redirectReceiver);
			}
		}

		public void UnregisterFilter(IPacketFilter filter)
		{
			lock (filters)
			{
				if (filters.Remove(filter))
					Log.Info($"Slave {filter} routing filter removed.");
			}
		}

        public void ReceivePacket(ReceivedPacket packet)
        {
            if (packet == null)
                throw new ArgumentNullException("packet");

            // Device info packets from this address refresh the cached controller details before
            // the packet is raised to subscribers.
            if (packet.Packet.SourceAddress == this.Address &&
                packet.Packet.Type == DeviceInfoPacketType)
            {
                this.ControllerInformation.SlaveAddress = this.Address;
                this.ControllerInformation.SerialNumber = DeviceInfoUnpacker.GetSerialNumber(packet.Packet);
                this.ControllerInformation.SoftwarePartNumber = DeviceInfoUnpacker.GetSoftwarePartNumber(packet.Packet);
                this.ControllerInformation.SoftwareVersion = DeviceInfoUnpacker.GetSoftwareVersion(packet.Packet);
                this.ControllerInformation.DeviceName = DeviceInfoUnpacker.GetDeviceName(packet.Packet);
                this.ControllerInformation.HardwareRevision = DeviceInfoUnpacker.GetHardwareRevision(packet.Packet);
                this.ControllerInformation.PlatformId = DeviceInfoUnpacker.GetPlatformId(packet.Packet);
            }

            PacketLog.Debug("Packet received: {0}", packet.Packet.ToString());
            this.LastReceived = DateTime.Now;

            // Debug packets raise DebugMessageReceived and are still passed on through
            // PacketReceived.
            if (packet.Packet.SourceAddress == this.Address &&
                packet.Packet.Type == DebugPacketType)
            {
                var msg = DebugMessageUnpacker.GetMessage(packet.Packet);
                DebugMessageReceived?.Invoke(this, new DebugMessageReceivedEventArgs(EventLogLevel.Information, msg));
            }

            PacketReceived?.Invoke(this, new PacketReceivedEventArgs(packet));
        }

		/// <summary>
		/// Runs until cancellation: drain the adapter into the queue, then frame as many whole
		/// packets as the queue holds.
		/// </summary>
		private void receiver_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			uint byteCount = 0;
			Log.Debug(MethodBase.GetCurrentMethod().Name);
            UInt16 packetSize = 0;

            while(!this.receiver.CancellationPending)
            {
                //get pending byte count
                byteCount = 0;
                lastStatus = this.deviceConnection.GetRxBytesAvailable(ref byteCount);
                if (lastStatus == FTDI.FT_STATUS.FT_OK && byteCount != 0)
                {
                    Log.Debug("FTDI device has {0} bytes available.", byteCount );
                    //only request as many bytes as can be accounted for
                    byteCount = Math.Min(byteCount, this.receiveQueue.Available);
                    //move bytes to the internal buffer
                    byte[] receiveBuffer = new byte[receiveQueue.Capacity];
                    // The same variable is the requested count and receives the count actually
                    // read.
                    lastStatus = this.deviceConnection.Read(receiveBuffer, byteCount, ref byteCount);
                    if (lastStatus == FTDI.FT_STATUS.FT_OK)
                    {
                        Log.Debug("Adding {0} bytes to the receive queue.", byteCount);
                        receiveQueue.AddRange(receiveBuffer, (UInt16)byteCount);
                    }
                    else  //Failed to read from device             
                    {
                        Thread.Sleep(1);
                    }
                }
                else
                {
                    //Nothing available, just sleep
                    Thread.Sleep(1);
                }
                /*
				 * Foreach packet in the received data;
				 * 1) If not valid, remove a byte from the front and do another validation.
						a. loop stops when a packet is validated.  if there are < 6 bytes, stop loop.
				 * 2) Validate size, if not enough data to validate the entire packet, keep pumping USB data.
				 * 3) retrieve the packet details from the queue, remove the packet from the queue.
				 * 3) if packet not this board's packet:
				 *			-> move to the routing queue.
				 * 4) if packet is this board's packet:
				 *			-> process the packet
				 */
                while (receiveQueue.Count >= MinimumPacketSize )
                {
                    // The header is peeked rather than removed so an incomplete packet stays
                    // queued for the next pass.
                    byte[] packetHeader = receiveQueue.Peek(MinimumPacketSize);

                    // On failure one byte is dropped and validation retries at the next offset,
                    // resynchronising on a packet boundary.
                    if (!Packet.Validate(packetHeader, out packetSize) )
                    {
                        byte discardedByte = packetHeader[0];
                        AddDiscardedData(discardedByte);
                        receiveQueue.Remove();
                        continue;
                    }   
                    
                    // The header is valid but the body has not arrived yet; wait for more USB
                    // data.
                    if (receiveQueue.Count < packetSize)
                    {
                        break;
                    }    
                    
                    var packet = new ReceivedPacket();
                    byte[] packetData = receiveQueue.Get(packetSize);
                    packet.Packet.SetData(packetData);

                    // Incomplete packets are dropped here; their bytes have already been removed
                    // from the queue.
                    if (packet.Packet.IsComplete)
                    {
                        packet.ReceiveComplete();

                        // Log packets are consumed without being routed or raised.
                        if (packet.Packet.Type == LogPacketType)
                            continue;

                        // Packets from other addresses go to the first accepting filter's
                        // connection, otherwise to UnroutedPacketReceived.
                        if (packet.Packet.SourceAddress != Address)
                        {
                            //it is from a slave device... move this to the routing handler
                            Log.Debug("Packet received from the slave address {0}.", packet.Packet.SourceAddress);

							var appliedFilter = false;
							lock (filters)
							{
								foreach (var filter in filters)
								{
									if (filter.Key.Apply(packet.Packet))
									{
										filter.Value.ReceivePacket(packet);
										appliedFilter = true;
										break;
									}
								}
							}

							if (!appliedFilter)
							{
								Log.Debug("No filtering redirect available, triggering the redirect event now");
								this.ProcessUnroutedPacket(packet);
							}
                        }
                        else
                        {
                            PacketLog.Trace("Packet received for the address {0}.", packet.Packet.SourceAddress);
                            this.ReceivePacket(packet);
                        }

                        //Setup for the next loop
                        packet = null;
                    }
                }
            }
            Log.Debug("Receiver shutdown");
        }

        /// <summary>
        /// Builds up a string of debug data until a line feed is detected...
        /// Then the debug string is propagated via the debug event
        /// </summary>
        /// <param name="discardedByte"></param>
        private void AddDiscardedData(byte discardedByte)
        {
            // Known level prefixes; text before the last one found in the line is treated as
            // noise.
            var logStrings = new string[]
            {
                "EMERG:",
                "ALERT:",
                "CRIT:",
                "ERROR:",
                "WARN:",
                "NOTICE:",
                "INFO:",
                "DEBUG:"
            };
            // A line feed ends the line; the line feed itself is outside 32–126 and is never
            // stored.
            if (discardedByte == 0x0a)
            {
                var debugString = Encoding.ASCII.GetString(this.discardedBytes.ToArray());

                //trim  excess text that may surround the actual message
                foreach (var filter in logStrings)
                {
                    var stringIndex = debugString.IndexOf(filter);
                    // An index of 0 leaves the string unchanged, and each later prefix found trims
                    // again from that point.
                    if (stringIndex > 0)
                        debugString = debugString.Substring(stringIndex);
                }

                PacketLog.Trace("Received debug string {0}", debugString);

				this.discardedBytes.Clear(); //clear the discarded bytes for next time

				DebugMessageReceived?.Invoke(
					this,
					new DebugMessageReceivedEventArgs(
						EventLogLevel.Information,
						debugString
					)
				);
            }
            //filter out any disallowed characters from the debug string (range 32-126)
            if(discardedByte >= 32 && discardedByte <= 126)
                this.discardedBytes.Add(discardedByte);
        }

        private void ProcessUnroutedPacket(ReceivedPacket receivedPacket)
        {
            UnroutedPacketReceived?.Invoke(this, new PacketReceivedEventArgs(receivedPacket));
        }


        public bool SupportsTerminal { get
            {
                return true;
            }
        }

        public string SerialPort
        {
            get
            {
				string result;

				// Returns null when the COM port lookup fails.
				FTDI.FT_STATUS retCode = deviceConnection.GetCOMPort(out result);

				if (retCode == FTDI.FT_STATUS.FT_OK)
					return result;

				return null;
            }
        }

	    public void Close()
	    {
		    var ftStatus = deviceConnection.Close();
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				// Failure is only logged; the caller gets no status.
				Log.Error("FT_Close failed " + ftStatus);
			}
	    }
    }
}

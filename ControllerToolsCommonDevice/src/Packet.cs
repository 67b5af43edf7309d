using System;
using NLog;

namespace ControllerTools.Common.Device
{
    using System.Text;

    public class Packet
    {
        /// <summary>
        /// The header is the two sync bytes 'C' and 'P', the packet type, the slave address and a
        /// two-byte payload length; the payload follows, then a four-byte CRC.
        /// </summary>
        public const UInt16 ValidationBytesRequired = 6;
        public const UInt16 HeaderSize = ValidationBytesRequired;
        public const UInt16 CrcLength = 4;
        /// <summary>
        /// Ten bytes: a packet with an empty payload still carries its header and CRC.
        /// </summary>
        public const UInt16 MinimumLength = HeaderSize + CrcLength;

        public const int PacketId0Offset = 0;
        public const int PacketId1Offset = 1;
        public const int PacketTypeOffset = 2;
        public const int SlaveAddressOffset = 3;
        public const int PayloadSizeOffset = 4;
        public const int PayloadSizeLength = 2;
        public const int PayloadOffset = 6;

        public const Int32 MaxPayloadLength = 2048;
        /// <summary>
        /// 2048 + 6 + 4 = 2058 bytes, the default buffer size for a packet.
        /// </summary>
        public const Int32 MaxPacketLength = MaxPayloadLength + PayloadOffset + CrcLength;

        private static readonly Logger Log = LogManager.GetLogger("Packet");

        /// <summary>
        /// Current offset for the data buffer
        /// </summary>
        protected Int32 currentIndex = 0;

        /// <summary>
        /// Holds header, payload and CRC in wire order; currentIndex counts how many of these bytes
        /// are filled.
        /// </summary>
        protected byte[] Data;

        /// <summary>
        /// Initializes the specified packet for transmitting.
        /// </summary>
        /// <param name="packetType">Type of packet being initialized</param>
        public Packet(byte packetType)
        {      
            // The new array is already zeroed, so the explicit clear adds nothing but keeps the
            // intent visible.
            this.Data = new byte[Packet.MaxPacketLength];
            Array.Clear(this.Data, 0, this.Data.Length);
            this.Type = packetType;
            this.currentIndex = 0;
        }

        /// <summary>
        /// Initializes the specified packet for transmitting.
        /// </summary>
        /// <param name="packetType">Type of packet being initialized</param>
        public Packet(byte packetType, Int32 bufferSize)
        {
            // The caller's size limits the packet; Append silently ignores bytes that do not fit.
            this.Data = new byte[bufferSize];
            this.Type = packetType;
            this.currentIndex = 0;            
        }

        /// <summary>
        /// Gets the size of the payload in relationship to the specific protocol.
        /// </summary>
        /// <value>
        /// The size of the packet payload (in bytes)
        /// </value>
        public UInt16 PayloadSize
        {
            get
            {
                // The length field is only meaningful once all six header bytes have arrived.
                if (this.currentIndex < Packet.PayloadOffset)
                {
                    return 0;
                }

                // BitConverter uses the machine's byte order, which is little-endian on the
                // platforms .NET Framework runs on, so the length is sent low byte first.
                return BitConverter.ToUInt16(this.Data, PayloadSizeOffset);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance represents a complete packet.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is complete; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsComplete
        {
            get
            {
                // A packet needs at least ten bytes even when its payload is empty.
                if (this.currentIndex < Packet.MinimumLength)
                {
                    return false;
                }

                // For a payload of 4 bytes the packet is complete at 6 + 4 + 4 = 14 bytes.
                Int32 payloadLength = Packet.MinimumLength + this.PayloadSize;
                return this.currentIndex >= payloadLength;
            }
        }

        /// <summary>
        /// Returns the CRC provided by the packet. 
        /// </summary>
        /// <returns>The CRC provided by the packet and within the bounds of the packet or 0 otherwise</returns>
        /// <remarks>This should only be used after the packet has been completed and validated. This does not compute the value from the data.</remarks>
        public UInt32 Crc
        {
            get
            {
                Int32 index = 0;
                if (this.IsComplete)
                {
                    // The CRC sits directly after the payload, at offset 6 plus the payload size.
                    index = Packet.PayloadOffset + this.PayloadSize;
                    return BitConverter.ToUInt32(this.Data, index);
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the 1st packet identifier byte.
        /// </summary>
        /// <value>
        /// The packet identifier #0.
        /// </value>
        public Byte PacketId0
        {
            get
            {
                return this.Data[PacketId0Offset];
            }

            set
            {
                this.Data[PacketId0Offset] = value;
            }
        }

        /// <summary>
        /// Gets or sets the 2nd packet identifier byte.
        /// </summary>
        /// <value>
        /// The packet identifier #1.
        /// </value>
        public byte PacketId1
        {
            get
            {
                return this.Data[PacketId1Offset];
            }

            set
            {
                this.Data[PacketId1Offset] = value;
            }
        }

        /// <summary>
        /// Gets the type of the packet.
        /// </summary>
        /// <value>
        /// The type of the packet.
        /// </value>
        public Byte Type
        {
            get
            {
                return this.Data[PacketTypeOffset];
            }

            protected set
            {
                this.Data[PacketTypeOffset] = value;
            }
        }

        /// <summary>
        /// Gets the source address.
        /// </summary>
        /// <value>
        /// The source address.
        /// </value>
        public byte SourceAddress
        {
            get
            {
                return this.Data[SlaveAddressOffset];
            }
        }

        public Int32 RemainingSpace 
        { 
            get
            {
                return this.Data.Length - this.currentIndex;
            }
        }

        /// <summary>
        /// Checks the bytes received so far for a valid packet start and resets the packet when they are not.
        /// </summary>
        /// <returns>True if the received bytes may still form a valid packet, false if they were dropped.</returns>
        public Boolean ValidateAndReset()
        {
            // Called after each received byte, so each header position is checked exactly once as
            // it arrives.
            Boolean validated = true;
            if (!this.IsComplete)
            {
                // Receive Header Packet Sync ('C')
                if (this.currentIndex == 0)
                {
                    // Commonly received when there is extraneous data being received on the line.
                    // Empty because either a) we've just done the initial prep or b) a full packet was validated and processed and we're prepping the next one
                }
                else if (this.currentIndex == 1)
                {
                    validated = this.Data[this.currentIndex - 1] == 'C';
                    if (!validated)
                    {
                        // Control characters are logged as hex because they would not print as
                        // ASCII.
                        if (this.Data[0] < 32)
                        {
                            Log.Debug("Dropping bytes: 0x" + this.Data[0].ToString("X2"));
                        }
                        else
                        {
                            Log.Debug("Dropping bytes: " + Encoding.ASCII.GetString(this.Data, 0, this.currentIndex));
                        }

                        this.currentIndex = 0;
                    }
                }
                else if (this.currentIndex == 2)
                {
                    validated = this.Data[this.currentIndex - 1] == 'P';
                    if (!validated)
                    {
                        string bytes = Encoding.ASCII.GetString(this.Data, 0, this.currentIndex);
                        Log.Debug("Dropping bytes: " + bytes);
                        // A second 'C' may start the genuine packet, so it stays as the first byte.
                        this.currentIndex = this.Data[1] == 'C' ? 1 : 0;
                    }
                }
                else if (this.currentIndex == 3 || this.currentIndex == 4)
                {
                    // Wait until we receive the next few bytes
                }
                else if (this.currentIndex == 6)
                {
                    // Only the length can be checked at six bytes; an oversized value is treated
                    // as a false start and the bytes are dropped.
                    UInt16 sizeValue = BitConverter.ToUInt16(this.Data, PayloadSizeOffset);
                    validated = sizeValue <= Packet.MaxPayloadLength; // not added to include crc
                    if (!validated)
                    {
                        this.currentIndex = 0;
                    }
                }
            }

            return validated;
        }
        /// <summary>
        /// Validates a byte buffer
        /// </summary>
        /// <param name="data">Data buffer containing the data</param>
        /// <returns>True if the packet format is valid, false otherwise.</returns>
        public static Boolean Validate(byte[] data, out UInt16 packetLength)
        {
            packetLength = 0;

            // Six header bytes are needed before the length field can be read.
            if (data.Length < HeaderSize)
            {
                return false;
            }


            // Header "CP"
            if (data[0] != 67)
            {
                return false;
            }
            if (data[1] != 80)
            {
                return false;
            }

            // On return, packetLength holds the whole packet size, not the payload size: a
            // 100-byte payload gives 110.
            packetLength = BitConverter.ToUInt16(data, PayloadSizeOffset);
            if (packetLength > MaxPayloadLength)
            {
                return false;
            }

            // Tell the calling code how many more bytes we need
            packetLength = (UInt16)(packetLength + MinimumLength);
            return true;
        }

        /// <summary>
        /// Gets the portion of the packet that has been completed
        /// </summary>
        /// <returns>An array containing all of the bytes that are complete.</returns>
        public ArraySegment<Byte> GetCompletePortion()
        {
            return new ArraySegment<Byte>(Data, 0, this.currentIndex);
        }

        /// <summary>
        /// Returns a portion of the packet representing the payload
        /// </summary>
        /// <returns>A segment containing all of the payload bytes.</returns>
        /// <remarks>This makes the assumption that the packet has already been validated for length before this function will be called.</remarks>
        public ArraySegment<byte> GetPayload()
        {
            // Payload length is the filled byte count less the header and the CRC; a received
            // packet must already hold its CRC.
            return new ArraySegment<Byte>(Data, PayloadOffset, this.currentIndex - PayloadOffset - CrcLength);
        }

        /// <summary>
        /// Appends the specified data.
        /// </summary>
        /// <param name="data">The data to append.</param>
        /// <remarks>This will not allow writing beyond the boundary of the data buffer.</remarks>
        public void Append(Byte data)
        {
            if (currentIndex < Data.Length)
            {
                this.Data[currentIndex++] = data;
            }
        }

        /// <summary>
        /// Appends the specified data.
        /// </summary>
        /// <param name="data">The data to append.</param>
        /// <remarks>All of the data must fit for it to be copied on to the packet.</remarks>
        public void Append(Byte[] dataBytes)
        {
            // An array that does not fit is dropped as a whole, with no exception, so a partial
            // copy never happens.
            if (this.currentIndex + dataBytes.Length <= this.Data.Length)
            {
                Array.ConstrainedCopy(dataBytes, 0, this.Data, this.currentIndex, dataBytes.Length);
                this.currentIndex += dataBytes.Length;
            }
        }

        /// <summary>
        /// Appends the specified packet CRC value
        /// </summary>
        /// <param name="value">The CRC value to be added</param>
        public void Append(UInt32 value)
        {
            // The four CRC bytes are written only if all of them fit.
            Int32 maxIndex = this.Data.Length - Packet.CrcLength;
            if (this.currentIndex <= maxIndex)
            {
                byte[] valueBytes = BitConverter.GetBytes(value);
                Array.ConstrainedCopy(valueBytes, 0, this.Data, this.currentIndex, valueBytes.Length);
                this.currentIndex += valueBytes.Length;
            }
        }

        /// <summary>
        /// Sets the data buffer to the one provided.
        /// </summary>
        /// <param name="data">Replacement data buffer</param>
        /// <remarks>This is more of a hack for now than a good design but it works.</remarks>
        public void SetData(byte[] data)
        {
            this.Data = data;
            // The whole new array counts as received, so it must hold exactly one packet.
            this.currentIndex = data.Length;
        }

        /// <summary>
        /// Primes the packet so that data may be appended after the header.
        /// </summary>
        /// <exception cref="InvalidOperationException">Called after data has been appended.</exception>
        public void InitializeHeader()
        {
            // Throws once the header area is filled, so a second call cannot overwrite appended
            // data.
            if (this.currentIndex >= Packet.HeaderSize)
            {
                throw new InvalidOperationException("Already initialized");
            }

            Data[0] = 0x43;
            Data[1] = 0x50;
            Data[SlaveAddressOffset] = 0x00;
            // Byte 2 already holds the type set by the constructor, and the length at offsets 4
            // and 5 is written later by UpdateLength.
            this.currentIndex = PayloadOffset;
        }

        public void InitializeHeader(byte slaveAddress)
        {
            if (this.currentIndex >= Packet.HeaderSize)
            {
                throw new InvalidOperationException("Already initialized");
            }

            Data[0] = 0x43;
            Data[1] = 0x50;
            Data[SlaveAddressOffset] = slaveAddress;
            this.currentIndex = PayloadOffset;
        }

        /// <summary>
        /// Updates the length of the packet (after appending) and prepares it for transmission.
        /// </summary>
        /// <exception cref="InvalidOperationException">Called before the packet is set.</exception>
        public void UpdateLength()
        {
            // Called after each append so the length field always matches the data appended so
            // far.
            if (PayloadOffset > this.currentIndex)
            {
                throw new InvalidOperationException("Packet is too short for transmitting");
            }

            // The length excludes the header; call this before the CRC is appended so the CRC is
            // not counted in it.
            UInt16 payloadLength = (UInt16)(this.currentIndex);
            payloadLength = (UInt16)(payloadLength - Packet.PayloadOffset);
            byte[] length = BitConverter.GetBytes(payloadLength);
            
            Array.ConstrainedCopy(length, 0, this.Data, PayloadSizeOffset, length.Length);
        }

        public override string ToString()
        {
            return $"Source Address {SourceAddress}, Type {Type}, Length {currentIndex}, Data {BitConverter.ToString(Data, 0, currentIndex).Replace("-", " ")}";
        }
    }
}

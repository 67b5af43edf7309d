using System;

namespace ControllerTools.Common.Device
{
    public class ReceivedPacket
    {
        private DateTime? receivedTimeStamp;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReceivedPacket"/> class.
        /// </summary>
        public ReceivedPacket()
        {
            this.Packet = new Packet(0x00);
        }

        /// <summary>
        /// Gets the packet.
        /// </summary>
        /// <value>
        /// The packet.
        /// </value>
        public Packet Packet { get; protected set; }

        /// <summary>
        /// Gets the received time stamp.
        /// </summary>
        /// <value>
        /// The received time stamp.
        /// </value>
        public DateTime? Received
        {
            get
            {
                return receivedTimeStamp;
            }
        }

        /// <summary>
        /// Indicates the packet was fully received.
        /// </summary>
        public void ReceiveComplete()
        {
            // Stamped in local time, not UTC.
            receivedTimeStamp = DateTime.Now;
        }
    }
}

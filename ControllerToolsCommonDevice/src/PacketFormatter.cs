using System;

namespace ControllerTools.Common.Device
{
    public abstract class PacketFormatter
    {
        /// <summary>
        /// Initializes the packet.
        /// </summary>
        public abstract void CreatePacket(Byte address);

        /// <summary>
        /// Stays null until CreatePacket runs, so the methods that add data need CreatePacket
        /// first.
        /// </summary>
        public Packet Packet { get; protected set; }

        /// <summary>
        /// Completes the packet by adding the CRC and can be re-written for any trailing information.
        /// </summary>
        public virtual void CompletePacket()
        {
            // Must be the last step: any byte appended after the CRC is not covered by it.
            PacketCrc.ApplyCrc(this.Packet);
        }
    }
}

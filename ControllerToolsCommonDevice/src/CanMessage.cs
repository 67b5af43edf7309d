using System;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// A single CAN frame. Data is always replaced by a copy, so later changes to the caller's
    /// array never reach the message.
    /// </summary>
    public class CanMessage
    {
        #region Properties

        /// <summary>
        /// The CAN bus that this message was sent over.
        /// </summary>
        public CanBus Bus { get; set; }

        /// <summary>
        /// The ID of this CAN message
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Indicates whether this CAN message uses an extended ID or not. True indicates an extended ID, False indicates
        /// there is no extended ID.
        /// </summary>
        public bool ExtendedId { get; set; }

        /// <summary>
        /// Indicates whether this CAN message is a request for a remote resource or not.
        /// </summary>
        public bool Request { get; set; }

        /// <summary>
        /// The actual payload of this CAN message which contains the actual data contents of that the CAN message is
        /// transferring.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// A CAN frame carries at most 8 data bytes. Both SetData overloads reject anything longer.
        /// </summary>
        readonly int MaxCANMessageLength = 8;

        #endregion


        public CanMessage()
        {
            // Data starts empty rather than null, so formatters can read Data.Length without a
            // check.
            Data = new byte[0];
        }

        public bool SetData(Byte[] data)
        {
            bool validData = false;

            // When the data is rejected, Data keeps its previous contents and false is returned.
            if (data.Length <= MaxCANMessageLength)
            {
                Data = new byte[data.Length];
                Array.Copy(data, Data, data.Length);
                validData = true;
            }

            return validData;
        }


        public bool SetData(byte[] data, int startIndex, int count)
        {
            bool validData = false;

            // Only count is validated here. A startIndex plus count that runs past the end of data
            // makes Array.Copy throw rather than return false.
            if ((count <= MaxCANMessageLength) && (count >= 0))
            {
                byte[] shortArray = new byte[count];

                Array.Copy(data, startIndex, shortArray, 0, count);

                Data = shortArray;
                validData = true;
            }

            return validData;
        }

    }
}

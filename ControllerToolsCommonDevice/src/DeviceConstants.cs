using ControllerTools.Common.Parameters;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// DateTimeParameterId is computed once at type initialization: 65535 - 5000 = 60535. Changing
    /// NumberOfReservedParameters afterwards does not update it.
    /// </summary>
    public class DeviceConstants
    {
        /// <summary>
        /// The master node address for the PELSALIX.
        /// </summary>
        public const byte MasterNodeAddress = 0x00;

        public const byte ApplicationSector1 = 0x04;

        public const byte ApplicationSector2 = 0x05;

        /// <summary>
        /// The packet ID for the protocol version 1.
        /// </summary>
        public const byte PacketId0Version1 = 0x42;

        /// <summary>
        /// The packet ID for the protocol version 2.
        /// </summary>
        public const byte PacketId0Version2 = 0x43;

        /// <summary>
        /// The packet ID for the protocol version 3.
        /// </summary>
        public const byte PacketId1 = 0x50;

        /// <summary>
        /// Unlocks the Master USB otherwise known as the "Master USB Security Key".
        /// </summary>
        public static readonly byte[] UsbLockKey = new byte[8] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Must stay 16 bytes to pass the ConnectPacketFormatter.KeySize check.
        /// </summary>
        public static readonly byte[] ConnectKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// The number of parameters that are reserved from the top of the datalink 2 parameter address space.
        /// Reserved Parameter Address Space = Id(ParameterMaximum ... (ParameterMaximum - NumberOfReservedParameters))
        /// </summary>
        public static ushort NumberOfReservedParameters = 5000;

        /// <summary>
        /// The datalink 2 parameter ID of the DateTime system parameter. There is effectively one system
        /// parameter so additional "system" parameters are not yet planned.
        ///
        /// NOTE: This must remain synchronized with the start of the DataLinkReservedParameterAddressSpace on the target.
        ///
        /// Address Formula: ParameterMax - NumberOfReservedParameters
        /// </summary>
        public static ushort DateTimeParameterId = (ushort)(ushort.MaxValue - NumberOfReservedParameters);
    }
}

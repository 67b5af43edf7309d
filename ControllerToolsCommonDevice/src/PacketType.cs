/*
 * Byte codes for every packet kind; Packet's constructor writes the chosen code into header offset
 * 2. Each code is marked with PacketTypeCode so that GetPacketTypeString can find its name again
 * through reflection. Many request codes are even, with the matching response one higher.
 */
using System;
using System.Linq;

namespace ControllerTools.Common.Device
{
	/// <summary>
	/// Marks a field of <see cref="PacketType"/> as a packet type code included in the packet.
	/// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class PacketTypeCode : Attribute
    {
    }

    /// <summary>
    /// Only const Byte fields sit here. GetRawConstantValue needs a constant field, and the cast to
    /// byte needs a boxed byte.
    /// </summary>
    public static class PacketType
	{
        [PacketTypeCode]
        public const Byte Connect = 2;
        [PacketTypeCode]
        public const Byte ConnectResponse = 3;

        [PacketTypeCode]
        public const Byte SectorEraseRequest = 4;
        [PacketTypeCode]
        public const Byte SectorEraseResponse = 5;

        [PacketTypeCode]
        public const Byte DeviceInfoRequest = 6;
        [PacketTypeCode]
        public const Byte DeviceInfoResponse = 7;

        [PacketTypeCode]
        public const Byte ProgramDataRequest = 8;
        [PacketTypeCode]
        public const Byte ProgramDataResponse = 9;

        [PacketTypeCode]
        public const Byte ProgramDone = 10;

        [PacketTypeCode]
        public const Byte Disconnect = 11;

        /// <summary>
        /// Codes 12 to 15 are not defined, so GetPacketTypeString returns an empty string for them.
        /// </summary>
        [PacketTypeCode]
        public const Byte RebootRequest = 16;

        /// <summary>
        /// The done response is 18, not ProgramDone plus one, because 11 is already Disconnect.
        /// </summary>
        [PacketTypeCode]
        public const Byte ProgramDoneResponse = 18;

        [PacketTypeCode]
        public const Byte FileOperation = 20;
        [PacketTypeCode]
        public const byte FileOperationResponse = 21;

        [PacketTypeCode]
        public const Byte FileWrite = 22;
        [PacketTypeCode]
        public const Byte FileWriteResponse = 23;

        [PacketTypeCode]
        public const Byte FileRead = 24;

        [PacketTypeCode]
        public const Byte FileReadResponse = 25;

        [PacketTypeCode]
        public const Byte FeatureQuery = 26;
        [PacketTypeCode]
        public const Byte FeatureQueryResponse = 27;

        [PacketTypeCode]
        public const Byte ParameterTransaction = 28;
        [PacketTypeCode]
        public const Byte ParameterTransactionResult = 29;

        [PacketTypeCode]
        public const Byte ReadParameter = 30;
        [PacketTypeCode]
        public const Byte ReadParameterResult = 31;

        [PacketTypeCode]
        public const Byte SetParameter = 32;
        [PacketTypeCode]
        public const Byte SetParameterResult = 33;

        [PacketTypeCode]
        public const Byte SpeedChangeRequest = 34;
        [PacketTypeCode]
        public const Byte SpeedChangeResponse = 35;

        [PacketTypeCode]
        public const Byte CanMessage = 36;

        [PacketTypeCode]
        public const Byte DebugMessage = 37;
        
        [PacketTypeCode]
        public const Byte TaskInfoRequest = 38;
        [PacketTypeCode]
        public const Byte TaskInfoResponse = 39;

        [PacketTypeCode]
        public const Byte CanMessageResponse = 40;

        [PacketTypeCode]
        public const Byte ParameterExtendedReadRequest = 42;
        [PacketTypeCode]
        public const Byte ParameterExtendedReadResponse = 43;

        /// <summary>
        /// Gets the string that describes the PacketType.
        /// </summary>
        /// <param name="typeCode">A byte corresponding to a field annotated with the PacketTypeCode attribute.</param>
        /// <returns>The name of the constant for the typeCode value as a string.</returns>
        public static string GetPacketTypeString(byte typeCode)
        {
            // GetFields with no arguments returns the public static fields, including these
            // constants.
            var fields = typeof(PacketType).GetFields();

            // The attribute test runs first, and && stops there for unmarked fields. No two codes
            // are equal, so FirstOrDefault can match at most one field.
            System.Reflection.FieldInfo field = fields.FirstOrDefault(f => Attribute.IsDefined(f, typeof(PacketTypeCode)) && typeCode == (byte)f.GetRawConstantValue());

            if (field == null)
            {
                // An unknown code such as 41 gives an empty string, not an exception.
                return string.Empty;
            }

            // For example, 43 returns "ParameterExtendedReadResponse".
            return field.Name;
        }
    }
}

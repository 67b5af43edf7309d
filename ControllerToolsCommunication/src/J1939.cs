/*
 * Shared J1939 constants and the builder for a request message that asks every node on the bus to
 * report its address claim. GetClaimAddressRequest encodes that request with the library's
 * encoder, and TransmitClaimAddressRequestMessage sends it through an RP1210 instance that is
 * already connected.
 */
using System;
using rp1210;

namespace ControllerTools.Communication
{
	class J1939
	{
		public const Int16 J1939StandardMessageLength = 8;

		public const Int16 ServiceToolSourceAddress = 0xF9;
		public const Int16 J1939GlobalAddress = 0xFF;

		public const ushort J1939RequestMessagePgn = 0xEA00;
		public const ushort J1939ClaimAddressMessagePgn = 0xEE00;
		/// <summary>
		/// The PGN that carries device packets in both directions.
		/// </summary>
		public const ushort J1939Ef00MessagePgn = 0xEF00;

		public static readonly byte[] J1939NameMessage = new byte[] { 0xF9, 0, 0, 0x60, 0x49, 0, 0x81, 0, 0, 0 };
		public static readonly byte[] J1939PgnEF00FilterMessage = new byte[] { 1, 0, 0xEF, 0, 0, 0, 0 };
		public static readonly byte[] J1939PgnEE00FilterMessage = new byte[] { 1, 0, 0xEE, 0, 0, 0, 0 };

		public static void TransmitClaimAddressRequestMessage(RP121032 j1939Instance)
		{
			byte[] msg = GetClaimAddressRequest();
			RP1210_Returns ret = j1939Instance.RP1210_SendMessage(msg, (short)msg.Length, 0, 1);
			// Send failures are only written to debug output; the caller is not told.
			if (ret != RP1210_Returns.NO_ERRORS)
			{
				System.Diagnostics.Debug.WriteLine("Error transmitting request message: " + ret);
			}
		}
		public static byte[] GetClaimAddressRequest()
		{
			J1939Message message = new J1939Message();
			// The three data bytes are J1939ClaimAddressMessagePgn written low byte first, which
			// is the PGN being requested.
			byte[] data = new byte[3];
			data[0] = 0x00;
			data[1] = 0xee;
			data[2] = 0x00;

			message.SourceAddress = ServiceToolSourceAddress;
			message.Priority = 6;
			message.DestinationAddress = J1939GlobalAddress;
			message.dataLength = 3;
			message.data = data;
			message.PGN = J1939RequestMessagePgn;
			return RP121032.EncodeJ1939Message(message);
		}
	}
}

/*
 * Holds one parameter's part of an extended read response; every field stays null until set, and
 * ValueLength must be set before AddValue.
 */
using System;

namespace ControllerTools.Common.Device
{
	public class ParameterExtendedReadResponseFragment
	{
		public ParameterExtendedReadResponseFragment()
		{
			this.ParameterId = null;
			this.ResultCode = null;
			this.ValueLength = null;
			this.Value = null;
		}

		public Nullable<ushort> ParameterId { get; set; }
		public Nullable<byte> ResultCode { get; set; }
		public Nullable<ushort> ValueLength { get; set; }
		public byte[] Value { get; set; }

		public void AddValue(ArraySegment<byte> array)
		{
            ushort arrayCount = (ushort)array.Count;
            // A null ValueLength never equals the count, so that case throws too. With ValueLength
            // 4, only a 4-byte segment is accepted and copied.
            if (arrayCount != (int?) this.ValueLength)
            {
                throw new InvalidOperationException("buffer incorrectly sized. Expected the bytes to have matching length");
            }

			this.Value = new byte[array.Count];
			Array.Copy(array.Array, array.Offset, this.Value, 0, array.Count);
		}
	}
}

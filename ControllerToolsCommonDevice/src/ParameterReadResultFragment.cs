using System;
using System.Linq;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Contains the result values returned from a controller from a Parameter Read request.
    /// </summary>
    public class ParameterReadResultFragment
    {
        public ParameterReadResultFragment()
        {
            this.ParameterId = null;
            this.ResultCode = null;
            this.ValueLength = null;
            this.Value = null;
        }

        /// <summary>
        /// Gets or sets the parameter id.
        /// </summary>
        /// <value>
        /// The parameter id.
        /// </value>
        public Nullable<UInt16> ParameterId { get; set; }

        /// <summary>
        /// Gets or sets the read result code.
        /// </summary>
        /// <value>
        /// The read result code.
        /// </value>
        public Nullable<byte> ResultCode { get; set; }

        /// <summary>
        /// Gets or sets the length of the value.
        /// </summary>
        /// <value>
        /// The length of the value.
        /// </value>
        public Nullable<byte> ValueLength { get; set; }
        
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public byte[] Value { get; set; }

        /// <summary>
        /// Adds the value.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <exception cref="System.InvalidOperationException">buffer incorrectly sized. Expected the bytes to have matching length</exception>
        public void AddValue(ArraySegment<byte> array)
        {
            // A Count above 255 wraps in this byte cast before the comparison.
            byte count = (byte)array.Count;
            if (count != this.ValueLength)
            {
                throw new InvalidOperationException("buffer incorrectly sized. Expected the bytes to have matching length");
            }

            this.Value = new byte[array.Count];
            Array.Copy(array.Array, array.Offset, this.Value, 0, array.Count);
        }
    }
}

using System;
using System.Linq;

namespace ControllerTools.Common.Device
{
    /// <summary>
    /// Contains the result values returned from a controller from a Parameter Set request.
    /// </summary>
    public class ParameterSetResultFragment
    {
        public ParameterSetResultFragment()
        {
            this.ParameterId = null;
            this.ResultCode = null;
        }

        /// <summary>
        /// Gets or sets the parameter id.
        /// </summary>
        /// <value>
        /// The parameter id.
        /// </value>
        public Nullable<UInt16> ParameterId { get; set; }

        /// <summary>
        /// Gets or sets the set result code.
        /// </summary>
        /// <value>
        /// The set result code.
        /// </value>
        public Nullable<byte> ResultCode { get; set; }
    }
}

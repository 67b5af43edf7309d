/*
 * Holds the outcome of a parameter read: a result code and the fragments read. A new instance
 * reports SendFailed, the enum's zero value, until Result is set.
 */
using System.Collections.Generic;
using ControllerTools.Common.Device;

namespace ControllerTools.Communication
{
    public class ParameterReadOperationResults
    {
        public ResultCode Result { get; set; }

        public IList<ParameterReadResultFragment> Parameters { get; set; }

        public enum ResultCode
        {
            SendFailed,
            ReceiveTimeout,
            ParsingFailed,
            Success
        }
    }
}

using System;

namespace ProtogenPortable
{
    /// <summary>
    /// Raised when a data log record cannot be decoded; the message tells how much was decoded.
    /// </summary>
    public class CorruptDataException : Exception
    {
        public CorruptDataException(string message) : base(message)
        {
        }
    }
}

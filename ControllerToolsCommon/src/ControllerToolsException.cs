/*
 * Exception type for this library, with only a default constructor and a message-only constructor.
 */
using System;

namespace ControllerTools.Common
{
	public class ControllerToolsException : Exception
    {
        public ControllerToolsException() : base()
        {

        }

        public ControllerToolsException(string message) : base(message)
        {

        }
    }
}

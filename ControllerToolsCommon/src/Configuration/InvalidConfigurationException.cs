/*
 * Configuration error raised by a parser; ParserType names the parser that rejected the input.
 */
namespace ControllerTools.Common.Configuration
{
	public class InvalidConfigurationException : ControllerToolsException
	{
		public readonly string ParserType;

		public InvalidConfigurationException(string message, string parserType) : base(message)
		{
			ParserType = parserType;
		}
	}
}

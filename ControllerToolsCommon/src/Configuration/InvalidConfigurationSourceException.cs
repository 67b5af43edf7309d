/*
 * Raised when a parser is handed input it cannot read at all; the message is fixed, and details go
 * in ExpectedSource and ParserType.
 */
namespace ControllerTools.Common.Configuration
{
	public class InvalidConfigurationSourceException : ControllerToolsException
	{
		public readonly string ExpectedSource;
		public readonly string ParserType;

		public InvalidConfigurationSourceException(string expectedSourceDescription, string parserType)
			: base("Configuration parser cannot parse provided input")
		{
			ExpectedSource = expectedSourceDescription;
			ParserType = parserType;
		}
	}
}

/*
 * Configuration error for a bad parameter definition, naming the offending parameter and its id
 * besides the parser.
 */
namespace ControllerTools.Common.Configuration
{
	public class InvalidParameterDefinitionException : InvalidConfigurationException
	{
		public readonly string ParameterName;
		public readonly uint ParameterId;

		public InvalidParameterDefinitionException(string message, string parserType, string parameterName, uint parameterId) : 
			base(message, parserType)
		{
			ParameterName = parameterName;
			ParameterId = parameterId;
		}
	}
}

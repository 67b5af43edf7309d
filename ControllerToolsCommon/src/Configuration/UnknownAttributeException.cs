/*
 * Configuration error for an attribute a node does not allow.
 */
namespace ControllerTools.Common.Configuration
{
	public class UnknownAttributeException : InvalidConfigurationException
	{
		/// <summary>
		/// The node comes first here but second in the built message.
		/// </summary>
		public UnknownAttributeException (string nodeName, string attributeName, string parserType)
			: base (string.Format ("Unknown/unexpected attribute {0} for node {1}", attributeName, nodeName), parserType)
		{ }
	}
}

/*
 * Names a parameter node and its id and value attributes as string constants.
 */
namespace ControllerTools.Parameters
{
    public sealed class ParameterAttributes
    {
        public const string NodeName = "parameter";
        public const string Id = "id";
        public const string Value = "value";
    }
}

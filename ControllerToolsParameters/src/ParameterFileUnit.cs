/*
 * One parameter entry: a nullable ushort id (0–65535) paired with its string value.
 */
namespace ControllerTools.Parameters
{
    public class ParameterFileUnit
    {
        public ushort? Parameter { get; set; }
        public string Value { get; set; }
    }
}

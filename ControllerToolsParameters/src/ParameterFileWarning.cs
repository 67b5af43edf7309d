/*
 * Describes one warning by parameter id, description text and node hierarchy string.
 */
namespace ControllerTools.Parameters
{
    public class ParameterFileWarning
    {
        public string ParameterId { get; set; }
        public string Description { get; set; }
        public string NodeHeirarchy { get; set; }
    }
}

/*
 * Mutable class pairing a parameter ID with a decimal scale factor.
 */
namespace ProtogenPortable
{
    public class ParameterScale
    {
        public uint id { get; set; }
        public decimal scale { get; set; }

        public ParameterScale()
        {
        }
    }
}

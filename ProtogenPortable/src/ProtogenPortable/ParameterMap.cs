/*
 * Value struct describing one parameter's column, optional ID, name, units and decimal scale
 * factor.
 */
namespace ProtogenPortable
{
	public struct ParameterMap
	{
		public int column { get; set; }
		public uint? paramID { get; set; }
		public string name { get; set; }
		public string units { get; set; }
		public decimal scale { get; set; }
	};
}

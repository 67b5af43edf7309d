/*
 * One live-data entry: a numeric id and its display name.
 */
namespace ControllerTools.Common.LiveData
{
	public class DataPoint
	{
		public uint Id { get; set; }

		public string Name { get; set; }
	}
}

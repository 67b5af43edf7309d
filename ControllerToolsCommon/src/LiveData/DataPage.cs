/*
 * A titled live-data page; Parameters starts empty so points can be added directly.
 */
namespace ControllerTools.Common.LiveData
{
	using System.Collections.Generic;

	public class DataPage
	{	
		public string Title { get; set; }

		public IList<DataPoint> Parameters { get; set; }

		public DataPage()
		{
			Parameters = new List<DataPoint>();
		}
	}
}

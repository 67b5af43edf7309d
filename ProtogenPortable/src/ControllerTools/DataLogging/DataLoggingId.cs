/*
 * Groups three settable string identifiers for position and speed with an Option field.
 */
namespace ControllerTools.DataLogging
{
	public class DataLoggingId
	{
		public string latitudeId{get; set;}
		public string longitudeId{get; set;}
		public string speedOverGroundId{get; set;}
		public string Option;
	}
}

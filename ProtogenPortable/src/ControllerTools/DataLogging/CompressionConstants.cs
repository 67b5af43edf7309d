/*
 * Holds the Encode and Decode mode numbers as static integer fields.
 */
namespace ControllerTools.DataLogging
{
	public class CompressionConstants
	{
		public static int Encode = 1;
		public static int Decode = 2;
	}
}

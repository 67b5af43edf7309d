/*
 * Binds the native heatshrink function, which takes a mode and two ANSI-marshalled strings, using
 * the cdecl convention.
 */
using System.Runtime.InteropServices;

namespace ControllerTools.DataLogging
{
	public class Compression
	{
		[DllImport("HeatShrink.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int heatshrink(int mode, string input, string output);
	}
}

/*
 * Outcome codes for reprogramming a controller: zero means success, and every other value names a
 * cause of failure.
 */
namespace ControllerTools.Communication {
	public enum ReprogrammingResultCode {
		Success                         = 0
		, FailedTimeout					= 1
		, FailedKeyValidation			= 2
		, FailedReboot					= 3
		, FailedEraseSector				= 4
		, FailedDataWrite				= 5
		, FailedWrongPlatform			= 6
		, FailedCrcFailed				= 7
		, FailedUnknown					= 8
	}
}

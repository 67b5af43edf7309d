/*
 * Answer to a feature query, as 0 to 2: not supported, supported or unknown.
 */
namespace ControllerTools.Common.Device
{
    public enum FeatureQueryResultCode
    {
        NotSupported = 0,
        Supported = 1,
        Unknown = 2
    }
}

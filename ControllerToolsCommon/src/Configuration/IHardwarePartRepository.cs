/*
 * Contract for looking up a description text by part number.
 */
namespace ControllerTools.Common.Configuration
{
    public interface IHardwarePartRepository
    {
        string GetDescription(uint partNumber);
    }
}

/*
 * Maps a hardware part number to a readable description, and gives an empty string rather than
 * null for any number it does not recognize.
 */
namespace ControllerTools.Common.Configuration
{
    public class HardwarePartRepository : IHardwarePartRepository
    {
        public string GetDescription(uint partNumber)
        {
            switch (partNumber)
            {
                case 4002: return "Falcon (Bluetooth)";
                case 1002: return "Falcon (non-Bluetooth)";
                default: return string.Empty;
            }
        }
    }
}

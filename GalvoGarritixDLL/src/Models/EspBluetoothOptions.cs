/*
 * Bluetooth auto-connect choice with a target address and name, without JSON attributes.
 */
namespace GalvoGarritixDLL.Models
{
    public class EspBluetoothOptions
    {
        public bool AutoConnect { get; set; }
        public string Address { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}

/*
 * Holds the virtual printer state read from backend JSON with snake_case field names.
 */
using Newtonsoft.Json;

namespace GalvoGarritixDLL.VirtualPrinter
{
    public class VirtualPrinterStatus
    {
        [JsonProperty("is_installed")]
        public bool IsInstalled { get; set; }

        [JsonProperty("printer_name")]
        public string PrinterName { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = "offline";

        /// <summary>
        /// Case-insensitive, so "Online" counts; the default "offline" reads as false.
        /// </summary>
        public bool IsOnline => string.Equals(Status, "online", System.StringComparison.OrdinalIgnoreCase);
    }
}

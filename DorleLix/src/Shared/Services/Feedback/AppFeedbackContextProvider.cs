/*
 * Builds the FeedbackContext attached to a ticket from app-wide state: the app version, the
 * current machine type mapped to a lowercase module name, an OS description, and the paired
 * controller from the injected session. MachineOf, FirmwareOf and ConnectionOf turn missing or
 * blank data into null rather than empty strings, so the payload carries null for anything
 * unknown.
 */
using System;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using ControllerModel = DorleLix.Modules.Shared.Services.Machine.Utils.Enums.MachineModel;

namespace DorleLix.Modules.Shared.Services.Feedback
{
    /// <summary>
    /// Reads the app's own state for a ticket.
    /// </summary>
    public class AppFeedbackContextProvider : IFeedbackContextProvider
    {
        private readonly ISession _session;

        public AppFeedbackContextProvider(ISession session)
        {
            _session = session;
        }

        /// <summary>
        /// Everything is read at the moment of the call, so a ticket reflects the machine and
        /// module active then, not when the provider was built.
        /// </summary>
        public FeedbackContext Capture()
        {
            return new FeedbackContext(
                AppInfo.Version,
                ModuleOf(Globals.CurrentMachineType),
                OperatingSystemInfo.Describe(),
                MachineOf(_session.Controller));
        }

        /// <summary>
        /// Lowercase, and not what Globals.CurrentMachineType says.
        /// </summary>
        internal static string? ModuleOf(string currentMachineType) => currentMachineType switch
        {
            "Galvo" => "galvo",
            "Cartesiano" => "cartesiano",
            _ => null
        };

        /// <summary>
        /// Null when nothing is paired.
        /// </summary>
        internal static FeedbackMachine? MachineOf(IMachineController? controller)
        {
            // With no controller there is no machine block at all, and the payload sends it as
            // null.
            if (controller is null)
            {
                return null;
            }

            return new FeedbackMachine(
                // A model of None names nothing, so the controller's own name is used.
                controller.Model == ControllerModel.None ? NullIfBlank(controller.Name) : controller.Model.GetDescription(),
                FirmwareOf(controller),
                ConnectionOf(controller.Connection));
        }

        /// <summary>
        /// Only the Cartesian controller carries firmware.
        /// </summary>
        private static string? FirmwareOf(IMachineController controller) =>
            controller is CartesianController cartesian
                ? NullIfBlank(cartesian.Context.Settings.Info?.Version)
                : null;

        /// <summary>
        /// Galvo connections report as usb, the same as UsbConnection. Any other type, and a null
        /// connection, give null.
        /// </summary>
        internal static string? ConnectionOf(IConnection? connection) => connection switch
        {
            WiFiConnection => FeedbackConnection.Wifi,
            UsbConnection => FeedbackConnection.Usb,
            GalvoConnection => FeedbackConnection.Usb,
            _ => null
        };

        /// <summary>
        /// Values that survive are trimmed, so "  X1 " becomes "X1" while "   " becomes null.
        /// </summary>
        private static string? NullIfBlank(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

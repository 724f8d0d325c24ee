using System.ComponentModel;

namespace DorleLix.Modules.Shared.Services.Machine.Utils
{

    public enum MachineStatusType
    {
        /// <summary>
        /// The explicit 0 makes Uninitialized the type's default value.
        /// </summary>
        Uninitialized = 0,
        Disconnected,
        Operational,
        Working
    }

    public enum MachineLine
    {
        /// <summary>
        /// None = 0 is the default, and the numbers are explicit, so keep them unchanged wherever
        /// values are stored.
        /// </summary>
        None = 0,
        Start = 1,
        Flow = 2,
        Pulsa = 3,
        Ultra = 4,
        Unknown = None
    }

    /// <summary>
    /// Machine enums shared by the Cartesian and Galvo modules; files import them with
    /// <c>using static</c>.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// The member name is what settings and the materials store keep, and the Description is
        /// the name shown to the user. Unknown and NoIdentified are other names of None.
        /// </summary>
        public enum MachineModel
        {
            [Description("Nenhuma")]
            None,
            [Description("Due Flow")]
            DueFlow,
            [Description("Due Flow 2")]
            DueFlow2,
            [Description("Due Flow 2 Pro")]
            DueFlow2Pro,
            [Description("Due Flow 2 Pro SS")]
            DueFlow2ProSS,
            [Description("Due Nxt")]
            DueNxt,
            [Description("Due Nxt V2")]
            DueNxtV2,
            [Description("Due Max")]
            DueMax,
            [Description("RalneLin")]
            RalneLin,
            [Description("RalneLin Pro")]
            RalneLinPro,
            [Description("RalneLin Mini")]
            RalneLinMini,
            [Description("Due Laser")]
            DueLaser,
            [Description("Due Laser R2")]
            DueLaserR2,
            [Description("Due Laser T1")]
            DueLaserT1,
            [Description("Due Pulsa")]
            DuePulsa,
            [Description("Due Ultra")]
            DueUltra,
            [Description("LMW200")]
            LMW200,
            Unknown = None,
            NoIdentified = None
        }

        public enum MachineType
        {
            Cartesian,
            Galvo
        }

        /// <summary>
        /// USB is another name of Usb.
        /// </summary>
        public enum ConnectionType
        {
            Usb,
            WiFi,
            GalvoUsb,
            USB = Usb
        }

        /// <summary>
        /// WiFi radio mode a Cartesian board reports: station (joined to a network) or access
        /// point (its own network).
        /// </summary>
        public enum WifiRadioMode
        {
            Unknown,
            Station,
            AccessPoint
        }
    }
}

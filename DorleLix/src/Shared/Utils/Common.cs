using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Utils
{
    public static class Common
    {
        /// <summary>
        /// The models a Cartesian board can report, longest name first so "DueFlow2Pro" is not
        /// read as "DueFlow2" or "DueFlow".
        /// </summary>
        private static readonly MachineModel[] CartesianModels =
            new[]
            {
                MachineModel.DueFlow, MachineModel.DueFlow2, MachineModel.DueFlow2Pro, MachineModel.DueFlow2ProSS,
                MachineModel.DueNxt, MachineModel.DueNxtV2, MachineModel.DueMax,
                MachineModel.RalneLin, MachineModel.RalneLinPro, MachineModel.RalneLinMini
            }.OrderByDescending(m => m.ToString().Length).ToArray();

        /// <summary>
        /// Returns the Description text, or the member name when there is none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            FieldInfo? field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        /// <summary>
        /// Finds the model a Cartesian board names in its reply ($I, [ESP800] or the boot report),
        /// ignoring case, spaces, hyphens and underscores, e.g. "Using machine: RalneLin Mini" gives
        /// RalneLinMini. A reply naming no model gives None.
        /// </summary>
        public static MachineModel DetectCartesianModel(string? response)
        {
            if (string.IsNullOrEmpty(response))
                return MachineModel.None;

            var text = Regex.Replace(response, @"[\s\-_]", string.Empty);
            return CartesianModels.FirstOrDefault(m => text.Contains(m.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A board reporting a firmware version (e.g. "V4.6.2") below 4.7, the first with USB file
        /// upload. A reply without a version is not judged outdated.
        /// </summary>
        public static bool IsOutdatedFirmware(string? response)
        {
            var match = Regex.Match(response ?? string.Empty, @"\b[Vv](\d+\.\d+(\.\d+)?)\b");
            return match.Success && Version.Parse(match.Groups[1].Value) < new Version(4, 7);
        }

        /// <summary>
        /// The board's own firmware: it answers [ESP800] with a "FW version:" line but without the
        /// "TelraVik version:" field of the firmware made for this program. An empty reply is not
        /// classic.
        /// </summary>
        public static bool IsClassicLandeVoFirmware(string? firmwareInfo) =>
            firmwareInfo != null
            && firmwareInfo.Contains("FW version:", StringComparison.OrdinalIgnoreCase)
            && !firmwareInfo.Contains("TelraVik version:", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Under a minute as seconds with one decimal (e.g. "8.4s"), then mm:ss, then h:mm:ss.
        /// </summary>
        public static string FormatMarkDuration(TimeSpan duration)
        {
            if (duration.TotalHours >= 1)
                return duration.ToString(@"h\:mm\:ss");
            return duration.TotalSeconds >= 60
                ? duration.ToString(@"mm\:ss")
                : $"{duration.TotalSeconds:F1}s";
        }

        public static class CaminhosDiretorios
        {
            /// <summary>
            /// The folders the settings, materials, camera and transform files are written to are
            /// created on first use of any path.
            /// </summary>
            static CaminhosDiretorios()
            {
                foreach (var directory in new[] { BaseAppData, BaseTemp, Transforms, CameraCaptures })
                    Directory.CreateDirectory(directory);
            }

            /// <summary>
            /// Application data that must survive: settings, materials, account, calibrations.
            /// </summary>
            public static string BaseAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DorleLix");

            /// <summary>
            /// Working files that can be rebuilt: open documents, transforms, plugin runs.
            /// </summary>
            public static string BaseTemp = Path.Combine(Path.GetTempPath(), "DorleLix");

            public static string Transforms = Path.Combine(BaseTemp, "Transforms");
            public static string PluginsTemp = Path.Combine(BaseTemp, "Plugins");
            public static string GCode3D = Path.Combine(BaseTemp, "GCode3D");
            public static string CameraCaptures = Path.Combine(BaseAppData, "Camera", "Capturas");

            /// <summary>
            /// Plugins shipped with the program, beside it.
            /// </summary>
            public static string PluginsEmbutidos = Path.Combine(AppContext.BaseDirectory, "Resources", "Plugins");

            public static string PluginsInstalados = Path.Combine(BaseAppData, "Plugins");

            /// <summary>
            /// Each module keeps its open documents apart, e.g. BaseTemp/Galvo/Svg.
            /// </summary>
            public static string SvgTempPorModo(MachineType machineType) =>
                Path.Combine(BaseTemp, machineType.ToString(), "Svg");

            public static string GcodeTempPorModo(MachineType machineType) =>
                Path.Combine(BaseTemp, machineType.ToString(), "Gcode");
        }

        public static class CaminhosArquivos
        {
            public static string UserSettings = Path.Combine(CaminhosDiretorios.BaseAppData, "settings.json");

            /// <summary>
            /// Where older versions kept the settings, read only to migrate them.
            /// </summary>
            public static string UserSettingsLegadoTemp = Path.Combine(CaminhosDiretorios.BaseTemp, "settings.json");

            public static string Materials = Path.Combine(CaminhosDiretorios.BaseAppData, "materials.json");
            public static string AccountSession = Path.Combine(CaminhosDiretorios.BaseAppData, "session.dat");
            public static string CameraSettings = Path.Combine(CaminhosDiretorios.BaseAppData, "Camera", "camera_settings.json");
            public static string CameraFilters = Path.Combine(CaminhosDiretorios.BaseAppData, "Camera", "camera_filters.json");
            public static string CameraCalibration = Path.Combine(CaminhosDiretorios.BaseAppData, "Camera", "camera_calibration.json");
            public static string CameraLensCalibration = Path.Combine(CaminhosDiretorios.BaseAppData, "Camera", "camera_lens_calibration.json");
        }
    }
}

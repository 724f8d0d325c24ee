using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Utils
{
    /// <summary>
    /// Process-wide state: the loaded settings, the module the open window runs, and the Cartesian
    /// session's rotary axis.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// settings.json is loaded the first time any of these is read.
        /// </summary>
        static Globals()
        {
            SettingsManager.Instance.Load();
        }

        public static SettingsManager.Settings UserSettings => SettingsManager.Instance.UserSettings;

        /// <summary>
        /// Set by the window that opens: "Cartesiano" or "Galvo". Empty until then.
        /// </summary>
        public static string CurrentMachineType { get; set; } = string.Empty;

        /// <summary>
        /// "Galvo" gives Galvo; anything else, an empty value included, gives Cartesian.
        /// </summary>
        public static MachineType CurrentMachineTypeEnum =>
            CurrentMachineType == nameof(MachineType.Galvo) ? MachineType.Galvo : MachineType.Cartesian;

        /// <summary>
        /// Each module keeps its own G-code generation settings.
        /// </summary>
        public static SettingsManager.GCodeSettings GCodeSettingsOf(MachineType machineType) =>
            machineType == MachineType.Galvo ? UserSettings.GCodeSettingsGalvo : UserSettings.GCodeSettingsCartesian;

        /// <summary>
        /// The G-code settings of the module the open window runs.
        /// </summary>
        public static SettingsManager.GCodeSettings GCodeSettings => GCodeSettingsOf(CurrentMachineTypeEnum);

        /// <summary>
        /// The line last opened from the choice screen, when it belongs to the given module;
        /// otherwise None.
        /// </summary>
        public static MachineLine MachineLineOf(this MachineType machineType)
        {
            var line = MachineLines.Parse(UserSettings.AppSettings.StartupLine);
            return MachineLines.TypeOf(line) == machineType ? line : MachineLine.None;
        }

        /// <summary>
        /// Rotary axis state of the connected Cartesian machine, kept by the G-code page. The letter
        /// stays 'Z' while no machine says otherwise.
        /// </summary>
        public static bool CartesianSessionRotaryAxisEnabled { get; set; }
        public static char CartesianSessionRotaryAxisLetter { get; set; } = 'Z';

        /// <summary>
        /// Cartesian follows the connected machine; Galvo follows its G-code settings.
        /// </summary>
        public static bool IsRotaryAxisEnabled =>
            CurrentMachineTypeEnum == MachineType.Galvo
                ? GCodeSettingsOf(MachineType.Galvo).EixoRotativo
                : CartesianSessionRotaryAxisEnabled;

        public static char RotaryAxisLetter => CartesianSessionRotaryAxisLetter;

        /// <summary>
        /// The axis the drawing's vertical runs on: the rotary axis letter when it is enabled, Y
        /// otherwise.
        /// </summary>
        public static char VerticalAxisLetter => IsRotaryAxisEnabled ? RotaryAxisLetter : 'Y';
    }
}

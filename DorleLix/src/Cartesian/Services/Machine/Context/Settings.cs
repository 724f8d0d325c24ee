/*
 * Reactive holder for the connected machine's info, its Grbl settings snapshot and its firmware
 * flags, each raising change notifications when set.
 */
using DorleLix.Modules.Shared.Services.Machine.Grbl;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class Settings : ReactiveObject
{
    [Reactive] public MachineInfo? Info { get; set; }

    [Reactive] public GrblSettingsSnapshot GrblSettings { get; set; }

    [Reactive] public bool MachineInfoUnavailable { get; set; }

    [Reactive] public bool OutdatedFirmware { get; set; }

    /// <summary>
    /// False when info is unavailable. Otherwise the version, with any leading V stripped, must be
    /// at least 4.7: "V4.6.2" gives false, and a missing or unparsable version gives true.
    /// </summary>
    public bool SupportsUsbFileUpload => !MachineInfoUnavailable && (!Version.TryParse(Info?.Version?.TrimStart('V', 'v'), out var v) || v >= new Version(4, 7));

    public Settings()
    {
        GrblSettings = GrblSettingsSnapshot.Empty;
    }
}

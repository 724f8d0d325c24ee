using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Features.Tutorial;

/// <summary>
/// Whether the tutorial opens by itself: only on an installation that had no settings file when
/// the flag was first resolved, until it is closed once.
/// </summary>
public static class TutorialFirstRun
{
    /// <summary>
    /// Gives an unset flag its value when settings load: an installation that already had a
    /// settings file counts the tutorial as seen, a new one as not seen. A set flag is kept.
    /// </summary>
    public static void Resolve(SettingsManager.AppSettings settings, bool settingsFileExisted)
    {
        settings.TutorialInicialVisto ??= settingsFileExisted;
    }

    public static bool ShouldAutoStart(SettingsManager.AppSettings settings) =>
        settings.TutorialInicialVisto == false;
}

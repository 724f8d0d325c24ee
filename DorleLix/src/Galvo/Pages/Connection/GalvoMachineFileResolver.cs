/*
 * Maps a machine model to absolute paths of files shipped under the application's base directory,
 * and to a short cache key. Resolve picks a settings and correction pair,
 * ResolveParametersTemplatePath picks a parameters template, and CacheKey returns a label. All
 * three single out LMW200 and DueUltra and send every other model to the Pulsa choice. Paths are
 * only combined, never checked for existence.
 */
using System;
using System.IO;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// Resolves the parameter files bundled with the application for each machine model.
/// </summary>
public static class GalvoMachineFileResolver
{
    /// <summary>
    /// Joined to AppContext.BaseDirectory, so lookups start beside the running assembly rather than
    /// the working directory.
    /// </summary>
    private const string AssetsRelativePath = "Modules\\Galvo\\Pages\\Connection\\ParametersFiles";

    private const string PulsaSettingsFileName = "pulsa-settings.json";
    private const string PulsaCorrectionFileName = "pulsa-correction.cor";
    private const string PulsaParametersFileName = "pulsa-parameters.json";

    private const string UvSettingsFileName = "uv-settings.json";
    private const string UvCorrectionFileName = "uv-correction.cor";
    private const string UltraParametersFileName = "ultra-parameters.json";

    private const string Lmw200SettingsFileName = "lmw200-settings.json";
    private const string Lmw200CorrectionFileName = "lmw200-correction.cor";
    private const string Lmw200ParametersFileName = "lmw200-parameters.json";

    public static GalvoMachineFiles Resolve(MachineModel model)
    {
        var assetsDirectory = Path.Combine(AppContext.BaseDirectory, AssetsRelativePath);

        // Every switch branch below replaces these starting values.
        var settingsFile = PulsaSettingsFileName;
        var correctionFile = PulsaCorrectionFileName;

        switch (model)
        {
            case MachineModel.DueUltra:
                settingsFile = UvSettingsFileName;
                correctionFile = UvCorrectionFileName;
                break;
            case MachineModel.LMW200:
                settingsFile = Lmw200SettingsFileName;
                correctionFile = Lmw200CorrectionFileName;
                break;
            case MachineModel.DuePulsa:
            // Any model not matched above, including undeclared enum values, gets the Pulsa pair.
            default:
                settingsFile = PulsaSettingsFileName;
                correctionFile = PulsaCorrectionFileName;
                break;
        }

        // Example: DueUltra yields the ParametersFiles directory plus uv-settings.json, and
        // likewise uv-correction.cor.
        var settingsPath = Path.Combine(assetsDirectory, settingsFile);
        var correctionPath = Path.Combine(assetsDirectory, correctionFile);
        return new GalvoMachineFiles(settingsPath, correctionPath);
    }

    public static string ResolveParametersTemplatePath(MachineModel model)
    {
        var assetsDirectory = Path.Combine(AppContext.BaseDirectory, AssetsRelativePath);

        // Same model split as Resolve, but the DueUltra template is named ultra- rather than uv-.
        var name = model == MachineModel.LMW200 ? Lmw200ParametersFileName :
            model == MachineModel.DueUltra ? UltraParametersFileName :
            PulsaParametersFileName;
        return Path.Combine(assetsDirectory, name);
    }

    /// <summary>
    /// Uses the same three-way split as the template path, so each key matches one parameters
    /// template.
    /// </summary>
    public static string CacheKey(MachineModel model) =>
        model == MachineModel.LMW200 ? "lmw200" :
        model == MachineModel.DueUltra ? "ultra" :
        "pulsa";
}

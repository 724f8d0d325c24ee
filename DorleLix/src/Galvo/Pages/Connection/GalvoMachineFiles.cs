/*
 * Holds the settings and correction paths that Resolve returns for one model.
 */
namespace DorleLix.Modules.Galvo.Pages.Connection;

public readonly record struct GalvoMachineFiles(string SettingsPath, string CorrectionPath);

/*
 * Finds the bundled USB driver installer in a DriverInstaller subfolder of a given or default root
 * directory and starts it through the shell. The outcome comes back as a result record rather than
 * an exception: a missing file or a failed start gives Started false with a message for the user.
 */
using System.Diagnostics;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Opens the USB driver installer bundled in the application's DriverInstaller folder.
/// Abre o instalador do driver USB incluso na pasta DriverInstaller da aplicacao.
/// </summary>
public sealed record GalvoDriverInstallerResult(bool Started, string? Error)
{
    public static GalvoDriverInstallerResult Ok { get; } = new(true, null);
}

public static class GalvoDriverInstaller
{
    public static GalvoDriverInstallerResult Launch(string? baseDirectory = null)
    {
        // A null argument falls back to the application's base directory; a caller may pass
        // another root instead.
        string root = baseDirectory ?? AppContext.BaseDirectory;
        string installerDir = Path.Combine(root, "DriverInstaller");
        string installerExe = Path.Combine(installerDir, "DorleLix.DriverInstaller.exe");
        if (!File.Exists(installerExe))
        {
            return new GalvoDriverInstallerResult(
                false,
                "O instalador do driver USB não foi encontrado. Reinstale o TelraVik 5 e tente novamente.");
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = installerExe,
                WorkingDirectory = installerDir,
                UseShellExecute = true,
            });
            return GalvoDriverInstallerResult.Ok;
        }
        catch (Exception ex)
        {
            return new GalvoDriverInstallerResult(
                false,
                $"Não foi possível abrir o instalador do driver USB.\n{ex.Message}");
        }
    }
}

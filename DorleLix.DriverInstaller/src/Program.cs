/*
 * Launches the bundled zadig.exe from a Zadig folder beside the executable and returns exit code 0
 * once it starts; a missing file or failed launch instead shows an error box and returns 1.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorleLix.DriverInstaller;

internal static class Program
{
    private const uint MbIconError = 0x0010;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr windowHandle, string text, string caption, uint type);

    /// <summary>Abre o Zadig incluído no pacote para instalar o driver USB.</summary>
    [STAThread]
    private static int Main()
    {
        var packageFolder = Path.Combine(AppContext.BaseDirectory, "Zadig");
        var zadigPath = Path.Combine(packageFolder, "zadig.exe");

        if (!File.Exists(zadigPath))
        {
            return ShowError("O Zadig não foi encontrado. Reinstale o TelraVik 5 e tente novamente.");
        }

        try
        {
            // The started process is not awaited, so exit code 0 reports only that the launch
            // succeeded, not what Zadig later did.
            Process.Start(new ProcessStartInfo
            {
                FileName = zadigPath,
                WorkingDirectory = packageFolder,
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception error)
        {
            return ShowError($"Não foi possível abrir o Zadig.\n\n{error.Message}");
        }
    }

    private static int ShowError(string message)
    {
        // A zero window handle gives the box no owner window, and MbIconError adds the error icon.
        MessageBox(IntPtr.Zero, message, "Instalação do driver USB", MbIconError);
        return 1;
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace DorleLix.Modules.Shared.Components.SettingsNavigation;

/// <summary>
/// Reinicia o programa quando uma configuração só vale na próxima abertura (a tela inicial).
/// </summary>
public static class AppRestarter
{
    /// <summary>
    /// Starts a new instance with the same arguments, then closes this one through the desktop
    /// lifetime, so its exit hooks (settings, local API) still run.
    /// </summary>
    public static void RequestRestart()
    {
        var processPath = Environment.ProcessPath;
        if (processPath is null)
            return;

        // Under "dotnet DorleLix.dll" the process is the dotnet host, so the app's own dll (the
        // first argument) goes along; a native launcher takes only the arguments after it.
        var hostedByDotnet = Path.GetFileNameWithoutExtension(processPath) == "dotnet";
        var start = new ProcessStartInfo(processPath) { UseShellExecute = false };
        foreach (var argument in Environment.GetCommandLineArgs().Skip(hostedByDotnet ? 0 : 1))
            start.ArgumentList.Add(argument);
        Process.Start(start);

        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}

using System.Diagnostics;
using DorleLix.Modules.Shared.Utils;
using Xunit;

namespace DorleLix.Tests.Cartesian;

/// <summary>Runs stubs/GrblMachine's WiFi side on 127.0.0.1 (ports 80 and 81, the ones the app
/// uses) for the length of a test, and points the app's last connected WiFi address at it.
/// The serial side needs the pseudo-terminal wrapper (a mount namespace), so tests use WiFi.</summary>
public sealed class GrblStandIn : IDisposable
{
    private readonly Process _process;
    private readonly string _savedWifi;

    public GrblStandIn(params string[] options)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false
        };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "GrblMachine.dll"), "--no-serial", "--speed", "100" }.Concat(options))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        Assert.StartsWith("wifi:", _process.StandardOutput.ReadLine());
        _savedWifi = Globals.UserSettings.ConnectionSettings.UltimoConectadoWiFi;
        Globals.UserSettings.ConnectionSettings.UltimoConectadoWiFi = "127.0.0.1";
    }

    /// <summary>A line typed into the stand-in's console ("door open", "sensor 1", ...).</summary>
    public void Type(string line) => _process.StandardInput.WriteLine(line);

    public void Dispose()
    {
        Globals.UserSettings.ConnectionSettings.UltimoConectadoWiFi = _savedWifi;
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>One stand-in machine at a time (fixed ports) and shared user settings.</summary>
[CollectionDefinition("GrblMachine", DisableParallelization = true)]
public class GrblMachineCollection;

using System.Diagnostics;
using DorleLix.Modules.Shared.Utils;
using Xunit;

namespace DorleLix.Tests.Cartesian;

/// <summary>Runs stubs/GrblMachine's WiFi side on 127.0.0.1 (ports 80 and 81, the ones the app
/// uses) for the length of a test, and points the app's last connected WiFi address at it.
/// With "--serial PATH" its USB serial port is a pseudo-terminal linked at PATH too; the USB scan
/// would not list it without the wrapper (a mount namespace), so USB tests connect it by path.</summary>
public sealed class GrblStandIn : IDisposable
{
    private readonly Process _process;
    private readonly string _savedWifi, _savedUsb, _savedType;

    /// <summary>The serial port's path, when started with "--serial".</summary>
    public string SerialPath { get; }

    public GrblStandIn(params string[] options)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false
        };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "GrblMachine.dll"), "--no-serial", "--speed", "100" }.Concat(options))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        for (var line = _process.StandardOutput.ReadLine(); !line.StartsWith("machine:"); line = _process.StandardOutput.ReadLine())
            if (line.StartsWith("serial:")) SerialPath = line.Split(' ')[1];
        var saved = Globals.UserSettings.ConnectionSettings;
        (_savedWifi, _savedUsb, _savedType) = (saved.UltimoConectadoWiFi, saved.UltimoConectadoUsb, saved.UltimoTipoConexaoCartesiano);
        saved.UltimoConectadoWiFi = "127.0.0.1";
    }

    /// <summary>The stand-in with its USB serial port at a temporary path.</summary>
    public static GrblStandIn OverUsb(params string[] options) =>
        new(new[] { "--serial", Path.Combine(Path.GetTempPath(), "grbl-standin-usb") }.Concat(options).ToArray());

    /// <summary>A line typed into the stand-in's console ("door open", "sensor 1", ...).</summary>
    public void Type(string line) => _process.StandardInput.WriteLine(line);

    public void Dispose()
    {
        var saved = Globals.UserSettings.ConnectionSettings;
        (saved.UltimoConectadoWiFi, saved.UltimoConectadoUsb, saved.UltimoTipoConexaoCartesiano) = (_savedWifi, _savedUsb, _savedType);
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>One stand-in machine at a time (fixed ports) and shared user settings.</summary>
[CollectionDefinition("GrblMachine", DisableParallelization = true)]
public class GrblMachineCollection;

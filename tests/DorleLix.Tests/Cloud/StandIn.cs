using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DorleLix.Tests.Cloud;

/// <summary>Runs one host of stubs/Cloud on a free loopback port for the length of a test.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public StandIn(string host, params string[] options)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{port}/";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Cloud.dll"), host, port.ToString() }.Concat(options))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // The host prints one line once it listens.
        Assert.Contains("listening", _process.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>The cloud tests set process-wide variables (the app reads its addresses from them),
/// so they run one at a time.</summary>
[CollectionDefinition("Cloud", DisableParallelization = true)]
public class CloudCollection;

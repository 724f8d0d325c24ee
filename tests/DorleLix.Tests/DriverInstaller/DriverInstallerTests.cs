/*
 * Runs the built driver installer as its own dotnet process from a temporary copy and checks that
 * it starts zadig.exe from a Zadig folder next to itself. The zadig.exe copied in from the test
 * output writes zadig-started.log into its own folder, and the test polls for that file.
 */
using System.Diagnostics;
using Xunit;

namespace DorleLix.Tests.DriverInstaller;

public class DriverInstallerTests
{
    private static string CopyInstaller()
    {
        var dir = Directory.CreateTempSubdirectory("installer").FullName;
        // Copies every DorleLix.DriverInstaller.* file so the installer can run from the new
        // folder.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "DorleLix.DriverInstaller.*"))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        return dir;
    }

    private static int Run(string dir)
    {
        using var process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(dir, "DorleLix.DriverInstaller.dll"))
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        })!;
        // Waits up to 30 seconds before the exit code is read.
        process.WaitForExit(30000);
        return process.ExitCode;
    }

    [Fact]
    public void Launches_zadig_from_its_own_folder()
    {
        var dir = CopyInstaller();
        var zadig = Path.Combine(dir, "Zadig");
        Directory.CreateDirectory(zadig);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "Zadig", "zadig.exe"), Path.Combine(zadig, "zadig.exe"));
        // Mode rwxr-xr-x, so the file can be executed on Unix.
        File.SetUnixFileMode(Path.Combine(zadig, "zadig.exe"), (UnixFileMode)0b111_101_101);

        Assert.Equal(0, Run(dir));

        var log = Path.Combine(zadig, "zadig-started.log");
        // Polls up to 50 times at 100 ms, about 5 seconds, because the log may appear after the
        // installer has exited.
        for (var i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.True(File.Exists(log));
    }
}

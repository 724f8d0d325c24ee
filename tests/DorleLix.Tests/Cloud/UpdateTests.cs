using DorleLix.Modules.Shared.Services.Updates;
using Xunit;

namespace DorleLix.Tests.Cloud;

[Collection("Cloud")]
public class UpdateTests
{
    [Fact]
    public async Task Finds_a_newer_version_and_downloads_its_installer()
    {
        using var server = new StandIn("updates", "--version", "2.1.0");
        Environment.SetEnvironmentVariable(UpdateConfig.BaseUrlVariable, server.Url);
        var dir = Directory.CreateTempSubdirectory("updates").FullName;

        Assert.Equal(UpdateCheckStatus.UpToDate, (await new UpdateService(currentVersion: "2.1.0").CheckAsync("stable")).Status);

        var service = new UpdateService(currentVersion: "2.1.0-beta.3", downloadDirectory: dir);
        var check = await service.CheckAsync(" Stable ");
        Assert.Equal(UpdateCheckStatus.Available, check.Status);
        Assert.Equal("2.1.0", check.Manifest.Version);
        Assert.Null(await service.FindDownloadedAsync(check.Manifest, check.Package));

        double last = 0;
        var path = await service.DownloadAsync(check.Manifest, check.Package, new InlineProgress(p => last = p));
        Assert.Equal(check.Package.Size, new FileInfo(path).Length);
        Assert.Equal(path, await service.FindDownloadedAsync(check.Manifest, check.Package));
        Assert.Equal(1, last);

        // A package that does not match what was announced is refused and not kept.
        check.Package.Sha256 = new string('0', 64);
        var error = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAsync(check.Manifest, check.Package));
        Assert.Contains("não confere", error.Message);
        Assert.Null(await service.FindDownloadedAsync(check.Manifest, check.Package));
    }

    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}

/*
 * Tests update checking and download against an "updates" host that announces a single version,
 * first through UpdateService and then through the UpdatesViewModel panel. The service compares
 * its current version with the version announced for a channel and downloads the package with
 * progress into a folder. It checks the file against the announced SHA-256 and finds a copy
 * already downloaded. The panel's install-now and install-on-exit callbacks are recorded as
 * strings instead of installing anything. SettingsAutoSave.SaveOverride keeps channel changes from
 * writing the user's settings file.
 */
using System.Reactive.Linq;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Services.Updates;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;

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

        // The same version as the announced one is up to date.
        Assert.Equal(UpdateCheckStatus.UpToDate, (await new UpdateService(currentVersion: "2.1.0").CheckAsync("stable")).Status);

        // "2.1.0-beta.3" is a prerelease of 2.1.0, so the announced release counts as newer.
        var service = new UpdateService(currentVersion: "2.1.0-beta.3", downloadDirectory: dir);
        // The padded, capitalised channel name still resolves to the stable channel.
        var check = await service.CheckAsync(" Stable ");
        Assert.Equal(UpdateCheckStatus.Available, check.Status);
        Assert.Equal("2.1.0", check.Manifest.Version);
        // Nothing has been downloaded into the fresh folder yet.
        Assert.Null(await service.FindDownloadedAsync(check.Manifest, check.Package));

        double last = 0;
        var path = await service.DownloadAsync(check.Manifest, check.Package, new InlineProgress(p => last = p));
        Assert.Equal(check.Package.Size, new FileInfo(path).Length);
        Assert.Equal(path, await service.FindDownloadedAsync(check.Manifest, check.Package));
        // Progress is a fraction that ends at 1, not a percentage.
        Assert.Equal(1, last);

        // A package that does not match what was announced is refused and not kept.
        check.Package.Sha256 = new string('0', 64);
        // The file no longer matches the announced hash, so the download is refused with
        // UpdateException.
        var error = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAsync(check.Manifest, check.Package));
        Assert.Contains("não confere", error.Message);
        // With the hash changed, no file in the folder is accepted as this package.
        Assert.Null(await service.FindDownloadedAsync(check.Manifest, check.Package));
    }

    [Fact]
    public async Task Update_panel_checks_changes_channel_downloads_and_installs_on_exit_or_now()
    {
        using var server = new StandIn("updates", "--version", "2.1.0");
        Environment.SetEnvironmentVariable(UpdateConfig.BaseUrlVariable, server.Url);
        var settings = new SettingsManager.AppSettings();
        var installs = new List<string>();
        // Each panel gets its own download folder and attempt log; the callbacks record "now" or
        // "exit", the version, and whether the installer file exists at that moment.
        UpdatesViewModel Panel(string channelOverride, bool selectable) => new(
            new UpdateService(currentVersion: "2.0.0", downloadDirectory: Directory.CreateTempSubdirectory("updates").FullName),
            new UpdateAttemptLog(Path.GetTempFileName()), () => settings, (path, v) => installs.Add($"now {v} {File.Exists(path)}"),
            (path, v) => installs.Add($"exit {v} {File.Exists(path)}"), "2.0.0", null, false, channelOverride, selectable);

        // A channel choice asks for a settings save; the user's settings file is left alone.
        SettingsAutoSave.SaveOverride = () => { };
        try
        {
            var panel = Panel(null, selectable: true);
            // The panel is started before any check.
            panel.Start();
            await panel.CheckNowCommand.Execute();
            // The first check uses the stable channel, and the notes name the version and the
            // channel.
            Assert.Equal((UpdateState.Available, "Versão 2.1.0 do canal stable."), (panel.State, panel.Notes));
            // Choosing beta makes the panel check again on that channel and store the choice in
            // the settings.
            panel.SelectedChannel = panel.ChannelOptions.Single(o => o.Value == "beta");
            await Until(() => panel.Notes.Contains("canal beta"));
            Assert.Equal("beta", settings.CanalAtualizacao);

            // The commands' can-execute follows the state on the UI thread, which a UI test may hold.
            await Until(() => panel.CanDownload);
            // Downloading moves the panel to Ready.
            await panel.DownloadCommand.Execute();
            Assert.Equal(UpdateState.Ready, panel.State);
            await panel.InstallOnExitCommand.Execute();
            panel.InstallConfirmationDialog.WhenAnyValue(d => d.IsOpen).Where(open => open)
                .Subscribe(_ => panel.InstallConfirmationDialog.YesCommand.Execute().Subscribe());
            await Until(() => panel.CanInstall);
            // Installing now asks for confirmation; the subscription above presses Yes as soon as
            // the dialog opens, so the callback runs.
            await panel.InstallNowCommand.Execute();
            // The exit install was recorded first and the immediate one second, both for 2.1.0
            // with the file present.
            Assert.Equal(["exit 2.1.0 True", "now 2.1.0 True"], installs);

            // The channel of the environment variable wins over the saved one, and the choice is locked.
            var qa = Panel(" QA-1 ", selectable: true);
            qa.Start();
            // With the channel set by the environment, selecting an option leaves the effective
            // channel and the saved "beta" as they were.
            qa.SelectedChannel = qa.ChannelOptions[0];
            Assert.Equal(("qa-1", "beta"), (qa.EffectiveChannel, settings.CanalAtualizacao));
            await qa.CheckNowCommand.Execute();
            Assert.Contains("canal qa-1", qa.Notes);
        }
        finally
        {
            // Pending saves are flushed while the override still swallows them, and only then is
            // the override cleared.
            SettingsAutoSave.Flush();
            SettingsAutoSave.SaveOverride = null;
        }
    }

    /// <summary>
    /// Reports on the caller's thread, so `last` already holds the final value when DownloadAsync
    /// returns.
    /// </summary>
    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}

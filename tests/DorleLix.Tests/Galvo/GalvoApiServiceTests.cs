/*
 * Runs the GalvoApiService singleton against the backend process. The static constructor points
 * its temp folder and history.json at a new folder before any test runs. Every test starts the
 * backend in InitializeAsync, and xUnit calls that for each test, and every test shuts the backend
 * down in DisposeAsync. The tests cover start, restart and shutdown, reading back parameters and
 * paths, the mark queue with its history, the Z axis, conveyor and ESP32 calls, and the queue's
 * rules.
 */
using GalvoGarritixDLL;
using GalvoGarritixDLL.Models;
using GalvoGarritixDLL.Utils;
using Xunit;

namespace DorleLix.Tests.Galvo;

/// <summary>
/// Runs GalvoApiService against the GalvoControllerAPI stand-in copied beside the tests.
/// </summary>
[Collection(nameof(GalvoApiService))]
public class GalvoApiServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Static, so every test in the class shares one folder, which also holds the marking history
    /// that must survive a restart.
    /// </summary>
    private static readonly string Dir = Directory.CreateTempSubdirectory("galvo").FullName;
    private readonly GalvoApiService _svc = GalvoApiService.Instance;

    /// <summary>
    /// A static constructor runs before the first instance is created, so the paths are redirected
    /// before Initialize ever runs.
    /// </summary>
    static GalvoApiServiceTests()
    {
        Common.DirectoryPaths.BaseTemp = Dir;
        Common.FilePaths.HistoryJson = Path.Combine(Dir, "history.json");
    }

    public Task InitializeAsync()
    {
        _svc.Initialize(Environment.ProcessId);
        return _svc.WaitForReadyAsync(15);
    }

    /// <summary>
    /// Shutting down after each test means the next test starts a fresh backend.
    /// </summary>
    public Task DisposeAsync() => _svc.ShutdownServer();

    private static string GCodeFile(string name)
    {
        var path = Path.Combine(Dir, name);
        // Each file holds one G0 line and a .gcode name, so the queue accepts it.
        File.WriteAllText(path, "G0 X0 Y0\n");
        return path;
    }

    [Fact]
    public async Task Starts_answers_restarts_on_a_new_port_and_shuts_down()
    {
        Assert.True(GalvoApiServer.IsProcessRunning());
        await _svc.GetVersion();
        Assert.Equal(MachineStatus.MachineStatusEnum.Idle, (await _svc.GetMachineStatus()).Status);

        // The port is captured before Restart so the test can check that the restarted backend
        // listens on another one.
        var port = _svc.ApiPort;
        _svc.Restart();
        await _svc.WaitForReadyAsync(15);
        Assert.NotEqual(port, _svc.ApiPort);
        // A fresh backend has no file to mark: its error arrives as ApiException.
        Assert.Equal(3, (await Assert.ThrowsAsync<ApiException>(() => _svc.ExecuteMark())).ErrorCode);

        await _svc.ShutdownServer();
        Assert.False(GalvoApiServer.IsProcessRunning());
    }

    [Fact]
    public async Task Parameters_and_file_paths_are_read_back()
    {
        // The two calls set different sections, and the read-back shows both sets of values, so
        // the second call did not wipe the first.
        await _svc.SetParameters(new MachineParameters { Controller = new ControllerParameters { Power = 42, MarkSpeed = 800 } });
        await _svc.SetParameters(new MachineParameters { General = new GeneralMachineParameters { FlipX = true } });
        await _svc.SetSettingsPath("/machine/settings.json");
        await _svc.SetCorrectionFilePath("/machine/field.cor");

        var parameters = await _svc.GetParameters();
        Assert.Equal(42, parameters.Controller.Power);
        Assert.Equal(800, parameters.Controller.MarkSpeed);
        Assert.True(parameters.General.FlipX);
        Assert.Equal("/machine/settings.json", await _svc.GetSettingsPath());
        Assert.Equal("/machine/field.cor", await _svc.GetCorrectionFilePath());
        // An empty settings path is refused with error code 0.
        Assert.Equal(0, (await Assert.ThrowsAsync<ApiException>(() => _svc.SetSettingsPath(""))).ErrorCode);
    }

    [Fact]
    public async Task Queue_marks_files_in_order_and_keeps_history_across_restart()
    {
        var marked = new List<string>();
        // Slicing from index 13 drops the 13-character "INFO: marked " prefix and keeps the path;
        // the lock guards the list against the thread that raises the log callback.
        void OnLog(string line) { if (line.StartsWith("INFO: marked ")) lock (marked) marked.Add(line[13..]); }
        _svc.OnLog += OnLog;
        // Both queues are cleared so nothing left from an earlier test affects the order or the
        // history.
        _svc.ClearFilesToMarkQueue();
        _svc.ClearMarkedFilesQueue();
        string first = GCodeFile("first.gcode"), second = GCodeFile("second.gcode");
        _svc.AddFileToMarkQueue(first);
        // Only the second file carries its own power of 77, and that is the value the controller
        // holds after the queue runs.
        _svc.AddFileToMarkQueue(second, "", new MachineParameters { Controller = new ControllerParameters { Power = 77 } });

        await _svc.MarkQueue();
        // The backend's log lines arrive through its output pipe, after its answers.
        for (int i = 0; i < 50 && marked.Count < 2; i++) await Task.Delay(100);
        _svc.OnLog -= OnLog;

        Assert.True(_svc.IsFilesToMarkQueueEmpty());
        Assert.Equal(new[] { first, second }, marked);
        Assert.Equal(new[] { first, second }, _svc.ListMarkedFiles().Select(j => j.FilePath));
        Assert.Equal(77, (await _svc.GetParameters()).Controller.Power);

        // Ids, times and paths are compared after the restart, so the history is read back from
        // the file, not rebuilt.
        var history = _svc.ListMarkedFiles().Select(j => (j.Id, j.CreatedAt, j.FilePath)).ToList();
        _svc.Restart();
        Assert.Equal(history, _svc.ListMarkedFiles().Select(j => (j.Id, j.CreatedAt, j.FilePath)));
    }

    [Fact]
    public async Task Z_axis_conveyor_and_esp32_answer_with_what_was_set()
    {
        await _svc.HomeZ();
        // Z is homed first so the move up by 5 reads 5; the test then expects 7 after
        // AutoFocusZ(2).
        Assert.Equal(5, (await _svc.MoveZ("up", 5)).PositionMm);
        await _svc.SetFocusCurrent();
        await _svc.AutoFocusZ(2);
        await _svc.SetZLens(254);
        await _svc.SetZMotorLock(true);
        await _svc.SetZBluetoothName("Z-01");
        var z = await _svc.GetZStatus();
        Assert.Equal<(double?, int?, bool?, string)>((7, 254, true, "Z-01"), (z.PositionMm, z.Lens, z.MotorLocked, z.BluetoothName));

        await _svc.StartConveyor();
        Assert.True((await _svc.GetConveyorStatusAsync()).Running);
        await _svc.StopConveyor();
        Assert.False((await _svc.GetConveyorStatusAsync()).Running);

        // These options are saved, then checked again after the restart through SavedName.
        await _svc.SetEspBluetoothSettings(new EspBluetoothOptions { AutoConnect = true, Address = "02:00:00:00:00:0A", Name = "ESP-A" });
        var esp = await _svc.ConnectEspBluetooth();
        Assert.True(esp.Connected);
        Assert.Equal("02:00:00:00:00:0A", esp.DeviceAddress);
        Assert.False((await _svc.DisconnectEspBluetooth()).Connected);

        // The options are handed again to the backend that a restart starts.
        _svc.Restart();
        await _svc.WaitForReadyAsync(15);
        Assert.Equal("ESP-A", (await _svc.GetEspBluetoothStatus()).SavedName);
    }

    [Fact]
    public void Queue_refuses_a_full_queue_and_duplicates_and_removes_and_clears()
    {
        _svc.ClearFilesToMarkQueue();
        // The queue is filled to exactly QueueLimit entries, and one more add throws
        // InvalidOperationException.
        for (var i = 0; i < _svc.QueueLimit(); i++)
            _svc.AddFileToMarkQueue($"/jobs/{i}.gcode");
        Assert.True(_svc.IsFilesToMarkQueueFull());
        Assert.Throws<InvalidOperationException>(() => _svc.AddFileToMarkQueue("/jobs/extra.gcode"));

        _svc.ClearFilesToMarkQueue();
        Assert.True(_svc.IsFilesToMarkQueueEmpty());
        // A .gcode and an .svg are accepted; a repeated path throws InvalidOperationException and
        // a .txt throws NotSupportedException.
        _svc.AddFileToMarkQueue("/jobs/a.gcode");
        _svc.AddFileToMarkQueue("/jobs/b.svg");
        Assert.Throws<InvalidOperationException>(() => _svc.AddFileToMarkQueue("/jobs/a.gcode"));
        Assert.Throws<NotSupportedException>(() => _svc.AddFileToMarkQueue("/jobs/c.txt"));

        // Removing the first listed entry by its Id leaves only b.svg.
        _svc.RemoveFileFromMarkQueue(_svc.ListFilesToMark().First().Id);
        Assert.Equal(new[] { "b.svg" }, _svc.ListFilesToMark().Select(j => j.FileName));
        // Cleared again so the queue is left empty for other tests.
        _svc.ClearFilesToMarkQueue();
    }
}

using DorleLix.Modules.Cartesian.Services.Machine.Utils;
using Common = DorleLix.Modules.Cartesian.Services.Machine.Utils.Common;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

/// <summary>
/// Drives the Mini, a small Cartesian laser machine running GRBL. It reuses the Cartesian
/// protocol but has no homing, no motor locking, no front door and no temperature, level or
/// flow sensors. Without an SD card, jobs are streamed directly and adapted to GRBL first.
/// </summary>
public class LandeVoApi : CartesianApi
{
    private bool _fireOn;
    // Guards the frame state shared between the running loop and bounds updates.
    private readonly object _frameGate = new();
    /// <summary>
    /// Volatile because the line generator and the firmware loop read it without the lock.
    /// </summary>
    private volatile bool _frameLoopActive;
    private volatile FrameRect? _frameRect;
    /// <summary>
    /// Guarded by _frameGate. It is true from a bounds update's cancel until the next loop starts.
    /// </summary>
    private bool _frameRestartPending;
    // Guarded by _frameGate. Counts CancelJob calls, so a firmware frame can tell one arrived while it waited.
    private int _cancelGeneration;

    // Over WiFi the whole rectangle goes out as one block per pass, drawn at this power.
    private const int FirmwareFramePower = 30;
    private Task? _firmwareFrame;

    /// <summary>
    /// GRBL reads the G4 P value as seconds, so this pauses 0.15 s after each laser-off.
    /// </summary>
    private const string LayerStartDwell = "G4 P0.15";

    public override char RotaryAxisLetter { get; } = MachineRotaryAxis.LetterOf(MachineModel.RalneLinMini);

    public LandeVoApi(IConnection connection)
        : base(connection)
    {
    }

    /// <summary>
    /// Laser power for firing and framing: the user's setting, 25 when unset, clamped to 0–1000.
    /// </summary>
    private static int GetFallbackFirePower() => Math.Clamp((int)Globals.UserSettings.AppSettings.PotenciaDisparo.GetValueOrDefault(25f), 0, 1000);

    private Task<bool> SendFlowControlledAsync(string gcodeBlock) =>
        SendFlowControlledAsync(new GrblJobStreamer(Connection), gcodeBlock);

    private static Task<bool> SendFlowControlledAsync(GrblJobStreamer streamer, string gcodeBlock) =>
        streamer.RunAsync(gcodeBlock, (IProgress<int>?)null);

    private const string LaserOffCommand = "M5 S0";
    private const int FrameFeedRate = 6000;
    // Caps how long a frame keeps running, restarts included.
    private static readonly TimeSpan FrameLoopMaxDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FrameAckStallTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FirmwareFrameStallMargin = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan FirmwareFrameStallMin = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FirmwareFrameStallMax = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SoftResetTimeout = TimeSpan.FromSeconds(5);

    // A short jog out and back after M3, so the laser lights at once.
    private static readonly string[] KickstartLaserLines =
    [
        "$J=G91 G21 F1000 X0.1",
        "$J=G91 G21 F1000 X-0.1"
    ];

    // Completed once a restart's cancel has been sent.
    private TaskCompletionSource _frameRestartIssued = CompletedSignal();

    /// <summary>
    /// Sets the G54 origin at the machine's Y travel read from <c>$$</c>. G92.1 first, so a
    /// stored workspace from a previous run cannot compound into the offset.
    /// </summary>
    public void ApplyWorkspaceOffsets(string maxTravelY)
    {
        // Invariant culture makes "300.5" parse the same under any locale. Unparsable, zero or
        // negative travel sends nothing.
        if (!float.TryParse(
                maxTravelY,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var travelY) || travelY <= 0)
        {
            return;
        }

        Connection.SendCommand("G92.1");
        // For a travel of 300, the G54 origin sits at Y300 in machine coordinates.
        Connection.SendCommand(
            $"G10 L2 P1 X0 Y{Common.FormatFloat(travelY)} Z0");
        Connection.SendCommand("G54");
        Connection.SendCommand("G90");
    }

    public override void Homing()
    {
        throw new NotSupportedException("Esta máquina não possui homing.");
    }

    public override void SetStart()
    {
        Connection.SendCommand("G92 X0 Y0");
    }

    public override void ReturnToStart()
    {
        Connection.SendCommand($"$J=G90 G21 F5000 X0 Y0");
    }

    /// <summary>
    /// Starts completed, so waiting on it before any restart returns at once.
    /// </summary>
    private static TaskCompletionSource CompletedSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }

    /// <summary>
    /// Moves a running frame to new corners. The app-paced loop is restarted on the new
    /// rectangle; the firmware loop picks it up at its next pass.
    /// </summary>
    public void UpdateFrameBounds(float x_min, float y_min, float x_max, float y_max)
    {
        lock (_frameGate)
        {
            // No frame is running and no restart is waiting, so there is nothing to move.
            if (!_frameLoopActive && !_frameRestartPending)
            {
                return;
            }

            // FromCommand negates y, so y 20 to 80 becomes -20 to -80. The running frame's
            // vertical axis is kept, or Y when none is set.
            var updated = FrameRect.FromCommand(x_min, y_min, x_max, y_max, _frameRect?.VerticalAxis ?? 'Y');
            // Records compare by value, so the same corners leave a running frame alone.
            if (updated == _frameRect)
            {
                return;
            }

            _frameRect = updated;
            // A firmware frame reads _frameRect on every pass. A restart already pending takes the
            // latest rectangle when it resumes. Neither needs another cancel.
            if (_firmwareFrame is { IsCompleted: false } || _frameRestartPending) return;

            // Clearing the active flag ends the generator's pass loop. The fresh signal holds
            // RunFrameAsync until the cancel has been sent.
            _frameRestartPending = true;
            _frameLoopActive = false;
            _frameRestartIssued = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // The cancel is sent outside the gate.
        try
        {
            // The base cancel is called on purpose: this class's CancelJob would clear
            // _frameRestartPending and end the frame instead of restarting it.
            base.CancelJob();
        }
        finally
        {
            // Completed even if the cancel throws, so the waiting frame loop never hangs.
            _frameRestartIssued.TrySetResult();
        }
    }

    private IEnumerable<string> FrameLoopLines(FrameRect rect)
    {
        var power = GetFallbackFirePower();
        var verticalAxis = rect.VerticalAxis;
        // Each pass re-sends M3 and the feed rate.
        yield return "G00 G17 G40 G21 G54";
        yield return "G90";
        yield return
            $"G0 X{Common.FormatFloat(rect.XMin)} {verticalAxis}{Common.FormatFloat(rect.YMin)}";
        // The iterator is lazy, so this flag is read as each pass is pulled. Once it is cleared,
        // the remaining lines of the loop are skipped and M5 follows.
        while (_frameLoopActive)
        {
            yield return "M3";
            yield return
                $"G1 X{Common.FormatFloat(rect.XMax)} S{power} F{FrameFeedRate}";
            yield return
                $"G1 {verticalAxis}{Common.FormatFloat(rect.YMax)}";
            yield return
                $"G1 X{Common.FormatFloat(rect.XMin)}";
            yield return
                $"G1 {verticalAxis}{Common.FormatFloat(rect.YMin)}";
        }
        yield return LaserOffCommand;
    }

    // FrameRect.FromCommand negates the commanded y values.
    public override Task FrameXY(float x_min, float y_min, float x_max, float y_max) =>
        RunFrameAsync(FrameRect.FromCommand(x_min, y_min, x_max, y_max));

    public override Task FrameXZ(float x_min, float y_min, float x_max, float y_max) =>
        RunFrameAsync(FrameRect.FromCommand(x_min, y_min, x_max, y_max, RotaryAxisLetter));

    private async Task RunFrameAsync(FrameRect rect)
    {
        if (Connection is WiFiConnection wifi)
        {
            lock (_frameGate)
            {
                _frameRect = rect;
                _frameRestartPending = false;
            }

            // Stored so UpdateFrameBounds and CancelJob can tell that a firmware frame is running.
            _firmwareFrame = FirmwareFrameAsync(wifi);
            await _firmwareFrame;
            return;
        }

        lock (_frameGate)
        {
            _frameRect = rect;
            _frameRestartPending = false;
            _frameLoopActive = true;
        }

        // One deadline spans every restart of this frame.
        var deadline = DateTime.UtcNow + FrameLoopMaxDuration;
        while (true)
        {
            await RunFrameLoopAsync(rect, deadline);

            lock (_frameGate)
            {
                if (!_frameRestartPending)
                {
                    break;
                }
            }
            Task restartIssued;
            lock (_frameGate)
            {
                restartIssued = _frameRestartIssued.Task;
            }

            await restartIssued;
            // The next loop starts only after the cancel's cleanup has finished.
            await CancelCleanupTask;

            lock (_frameGate)
            {
                // Checked again because a CancelJob during the wait clears the flag, and that ends
                // the frame rather than restarting it.
                if (!_frameRestartPending)
                {
                    break;
                }

                _frameRestartPending = false;
                if (DateTime.UtcNow >= deadline)
                {
                    break;
                }

                // Continue with the corners the last bounds update left.
                rect = _frameRect ?? rect;
                _frameLoopActive = true;
            }
        }
    }

    private async Task RunFrameLoopAsync(FrameRect rect, DateTime deadline)
    {
        var streamer = new GrblJobStreamer(Connection, ackStallTimeout: FrameAckStallTimeout);
        ActiveStream = streamer;
        var timeoutRemaining = deadline - DateTime.UtcNow;
        // A negative delay would throw, so a deadline already past becomes zero and cancels at
        // once.
        using var loopTimeout = new System.Threading.CancellationTokenSource(
            timeoutRemaining > TimeSpan.Zero ? timeoutRemaining : TimeSpan.Zero);
        // The deadline cancels the streamer itself, not only the token.
        using var registration = loopTimeout.Token.Register(() => streamer.Cancel());
        try
        {
            try
            {
                await streamer.RunAsync(FrameLoopLines(rect));
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            bool restartPending;
            lock (_frameGate)
            {
                _frameLoopActive = false;
                restartPending = _frameRestartPending;
            }

            // Cleared only if no other stream has replaced this one meanwhile.
            if (ReferenceEquals(ActiveStream, streamer))
            {
                ActiveStream = null;
            }

            // Reset so the next Fire() switches the laser on rather than off.
            _fireOn = false;
            // During a restart the next loop follows at once, so no laser-off is sent between
            // them.
            if (!restartPending)
            {
                Connection.SendCommand(LaserOffCommand);
            }
        }
    }

    /// <summary>
    /// The trailing $G makes the board report its parser state, whose F word is this pass's feed.
    /// </summary>
    private static IEnumerable<string> FirmwareFrameLines(float x_min, float y_min, float x_max, float y_max, int feed, char v = 'Y') =>
    [
        "G00 G17 G40 G21 G54",
        "G90",
        $"G0 X{Common.FormatFloat(x_min)}{v}{Common.FormatFloat(y_min)}",
        "M3",
        $"G1 {v}{Common.FormatFloat(y_max)}S{FirmwareFramePower}F{feed}",
        $"G1 X{Common.FormatFloat(x_max)}",
        $"G1 {v}{Common.FormatFloat(y_min)}",
        $"G1 X{Common.FormatFloat(x_min)}",
        "M5",
        "G0",
        "G90",
        "$G"
    ];

    /// <summary>
    /// Sends the rectangle as one block per pass and waits for the board's <c>$G</c> report
    /// carrying that pass's feed before sending the next. Two stalled passes in a row get a
    /// soft reset and an unlock.
    /// </summary>
    private async Task FirmwareFrameAsync(WiFiConnection wifi)
    {
        int cancelGeneration;
        lock (_frameGate)
        {
            cancelGeneration = _cancelGeneration;
        }

        // A previous cancel's cleanup must finish before this loop sends anything.
        await CancelCleanupTask;
        // CancelJob clears this flag, which ends the loop below. A CancelJob during the wait
        // leaves it cleared.
        lock (_frameGate)
        {
            if (_cancelGeneration == cancelGeneration)
            {
                _frameLoopActive = true;
            }
        }
        var deadline = DateTime.UtcNow + FrameLoopMaxDuration;
        // The feed of the last reported pass; each pass uses a distinct feed to tell them apart.
        var finishedFeed = 0;
        string partialLine = "";
        using var replySubscription = wifi.TelemetryReceived.Subscribe(message =>
        {
            // Replies can arrive in fragments, and text after the last newline is kept for the
            // next message. Only [GC: lines are read, and their F value is taken as the finished
            // pass's feed.
            partialLine += message;
            int newlineIndex;
            while ((newlineIndex = partialLine.IndexOf('\n')) >= 0)
            {
                var line = partialLine[..newlineIndex].Trim();
                if (line.StartsWith("[GC:", StringComparison.Ordinal))
                {
                    var match = Regex.Match(line, @" F(\d+)");
                    if (match.Success)
                    {
                        Volatile.Write(ref finishedFeed,
                            int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                partialLine = partialLine[(newlineIndex + 1)..];
            }
        });

        var sequenceNumber = 0;
        var stallsInARow = 0;
        var stallLimit = FirmwareFrameStallMax;
        while (_frameLoopActive && DateTime.UtcNow < deadline)
        {
            var sequence = sequenceNumber++;
            // Each pass gets its own feed so its $G report can be told from the previous one.
            // Passes 0, 1 and 49 use F6000, F6001 and F6049, and pass 50 wraps back to F6000.
            var commandFeed = FrameFeedRate + sequence % 50;
            var sentAt = DateTime.UtcNow;
            // Read fresh on each pass, so bounds updates take effect at the next pass.
            // RunFrameAsync sets it before this task starts.
            var firmwareFrame = _frameRect!;
            Connection.SendCommand(string.Join('\n', FirmwareFrameLines(
                firmwareFrame.XMin, firmwareFrame.YMin, firmwareFrame.XMax, firmwareFrame.YMax, commandFeed, firmwareFrame.VerticalAxis)));
            while (Volatile.Read(ref finishedFeed) != commandFeed &&
                   DateTime.UtcNow - sentAt < stallLimit)
            {
                await Task.Delay(10);
            }

            if (Volatile.Read(ref finishedFeed) == commandFeed)
            {
                // Refit the stall limit to what this pass just took, plus a margin.
                stallsInARow = 0;
                // Starting from 8 s, a pass that took 4 s sets the limit to 5.5 s. One that took
                // 0.5 s gives 2 s, which is raised to the 3 s floor.
                stallLimit = TimeSpan.FromTicks(Math.Clamp(
                    (DateTime.UtcNow - sentAt + FirmwareFrameStallMargin).Ticks,
                    FirmwareFrameStallMin.Ticks, FirmwareFrameStallMax.Ticks));
                continue;
            }

            // Two missed reports in a row count as a stall. A single miss just sends the next
            // pass.
            if (++stallsInARow >= 2)
            {
                stallsInARow = 0;
                // Subscribes before the reset byte goes out, so a banner that arrives at once is
                // not missed.
                var resumed = WaitForSoftReset();
                Connection.SendCommand("\u0018");
                await resumed;
                Connection.SendCommand("$X");
            }
        }

        _frameLoopActive = false;
        Connection.SendCommand(LaserOffCommand);
    }

    // Toggles the laser. Switching on follows M3 with a short jog out and back.
    public override async Task Fire()
    {
        _fireOn = !_fireOn;
        if (_fireOn)
        {
            var kickoff = string.Join('\n',
                new[] { $"M3 S{GetFallbackFirePower()}" }.Concat(KickstartLaserLines));
            await this.SendFlowControlledAsync(kickoff);
        }
        else
        {
            Connection.SendCommand(LaserOffCommand);
        }
    }

    public override Task LockMotorsAsync(bool lockMotors)
    {
        throw new NotSupportedException("Esta máquina não trava motores.");
    }

    /// <summary>
    /// Stops any frame. While the firmware frame loop runs, clearing the flag ends it and its
    /// task stands in as the cancel cleanup.
    /// </summary>
    public override void CancelJob()
    {
        lock (_frameGate)
        {
            _frameRestartPending = false;
            _frameLoopActive = false;
            _cancelGeneration++;
        }

        _fireOn = false;
        // The firmware loop ends on the cleared flag. Making its task the cleanup task means later
        // awaits of CancelCleanupTask wait until it has sent its laser-off.
        if (_firmwareFrame is { IsCompleted: false })
        {
            CancelCleanupTask = _firmwareFrame;
            return;
        }

        base.CancelJob();
    }

    protected override IEnumerable<string> CancelCleanupCommands
    {
        get
        {
            // $X comes before M5 so the laser-off is not refused while GRBL is in alarm lock.
            yield return "$X";
            yield return LaserOffCommand;
        }
    }

    /// <summary>
    /// Completes when GRBL's start banner arrives or after the soft-reset timeout.
    /// </summary>
    protected override Task WaitForSoftReset()
    {
        var banner = new TaskCompletionSource();
        var subscription = Connection.MessageReceived.Subscribe(message =>
        {
            if (message.Contains("['$' for help]", StringComparison.Ordinal))
            {
                banner.TrySetResult();
            }
        });

        // Completes without error on the banner or after 5 s, whichever comes first, and the
        // subscription is disposed either way.
        return Task.WhenAny(banner.Task, Task.Delay(SoftResetTimeout))
            .ContinueWith(_ => subscription.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// Whether the board has an SD card; without one the SD commands are refused or skipped.
    /// </summary>
    public bool HasSdCard { get; set; }

    /// <summary>The Wi-Fi mode, network name and address a board reports.</summary>
    public readonly record struct WifiStatus(string Mode, string Ssid, string Ip);

    /// <summary>
    /// Reads a board's Wi-Fi status report: the mode, the SSID (the connected network in
    /// station mode, empty when disabled) and the IP.
    /// </summary>
    /// <returns>The values the board reports, or null when the reply is not that format.</returns>
    public static WifiStatus? ParseWifiStatus(string esp420)
    {
        // Only a reply carrying a firmware version line is read as a status report.
        if (!esp420.Contains("FW version:", StringComparison.OrdinalIgnoreCase)) return null;
        var mode = FirstWord(LastValue(esp420, "Current WiFi Mode:"));
        if (mode.Length == 0) return null;

        // In station mode the network joined is read; otherwise the SSID: line is.
        var ssid = mode == "STA" ? LastValue(esp420, "Connected to:") : LastValue(esp420, "SSID:");
        if (ssid.StartsWith("Disabled Mode", StringComparison.Ordinal)) ssid = string.Empty;
        return new WifiStatus(mode, ssid, LastValue(esp420, "IP:"));
    }

    private static string LastValue(string text, string label)
    {
        // A label may appear more than once; the last occurrence wins.
        var result = string.Empty;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith(label, StringComparison.Ordinal))
                result = line[label.Length..].Trim();
        }

        return result;
    }

    /// <summary>
    /// Split with a limit of 2 always yields at least one element, so "STA x" gives "STA" and an
    /// empty value gives an empty mode.
    /// </summary>
    private static string FirstWord(string text) => text.Split(' ', 2)[0];

    public override Task<bool> SD_SendGcode(
        string fileName,
        string filePath,
        IProgress<int>? progress = null,
        string? svgPath = null)
    {
        // The job streams here, so SD_ExecuteGcode then does nothing.
        if (!HasSdCard)
        {
            return StreamGcode(filePath, progress);
        }

        return base.SD_SendGcode(fileName, filePath, progress, svgPath);
    }

    /// <summary>
    /// Without an SD card the upload already streamed the job, so there is nothing to start.
    /// </summary>
    public override async Task SD_ExecuteGcode(string fileName)
    {
        if (!HasSdCard)
        {
            return;
        }

        // A running or pending frame is stopped, and its cleanup awaited, before the card job
        // starts.
        if (_frameLoopActive || _frameRestartPending)
        {
            CancelJob();
        }

        await CancelCleanupTask;
        await base.SD_ExecuteGcode(fileName);
    }

    protected override string? PrepareGcodeForStreaming(string content) =>
        AdaptGcodeForLandeVo(content);

    /// <summary>
    /// Adapts job G-code for GRBL: the file-mode markers M20/M21 are dropped, a laser-off
    /// <c>M3 S0</c>/<c>M4 S0</c> gets a short dwell after it, and motion lines without an S word
    /// get the last S word seen appended. Lines holding only an S word are dropped.
    /// </summary>
    internal static string AdaptGcodeForLandeVo(string content)
    {
        // Null content gives an empty result. CRLF and LF both end a line, and the output uses the
        // platform newline.
        var lines = (content ?? string.Empty).Split(["\r\n", "\n"], StringSplitOptions.None);
        var output = new System.Text.StringBuilder((content?.Length ?? 0) + 256);
        string? feedRate = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Blank and comment lines are kept untrimmed.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('('))
            {
                output.AppendLine(raw);
                continue;
            }

            // Exact match only, so "M21 P1" is kept.
            if (line == "M20" || line == "M21")
            {
                continue;
            }

            bool isShutoff;
            // Only these exact texts match. "M3S0" takes the S-word path and gets no dwell.
            if (line == "M3 S0" || line == "M4 S0")
                isShutoff = true;
            else
                isShutoff = false;
            if (isShutoff)
            {
                output.AppendLine(line);
                output.AppendLine(LayerStartDwell);
                // Motion lines after a laser-off get S0 appended until another S word appears.
                feedRate = "S0";
                continue;
            }
            var speedWord = ExtractSpindleSpeedWord(line);
            switch (speedWord)
            {
                case not null:
                    feedRate = speedWord;
                    // A line holding only an S word, such as "S500" or "s500", is dropped but
                    // still remembered.
                    if (speedWord.Length != line.Length)
                        output.AppendLine(line);
                    break;
                // For example, "G1 X10 Y5" after S500 becomes "G1 X10 Y5 S500".
                case null when feedRate is not null && IsMotionLine(line):
                    output.AppendLine($"{line} {feedRate}");
                    break;
                default:
                    output.AppendLine(line);
                    break;
            }
        }

        return output.ToString();
    }

    /// <summary>The first <c>S</c>/<c>s</c> word with its digits and optional decimal point, as <c>S</c> plus the value.</summary>
    private static string? ExtractSpindleSpeedWord(string line)
    {
        // An S with no digits after it is skipped and the search goes on. "M3 S1000" gives
        // "S1000", and "s.5" gives "S.5".
        for (var i = 0; i < line.Length; i++)
        {
            if ((line[i] != 'S' && line[i] != 's'))
            {
                continue;
            }

            var end = i + 1;
            while (end < line.Length && (char.IsDigit(line[end]) || line[end] == '.'))
            {
                end++;
            }

            if (end > i + 1)
            {
                return $"S{line[(i + 1)..end]}";
            }
        }

        return null;
    }

    private static bool IsMotionLine(string line)
    {
        // The caller passes only trimmed, non-empty lines.
        var first = char.ToUpperInvariant(line[0]);
        // A line opening with an axis word counts as motion, since the previous motion mode
        // carries over.
        if (first is 'X' or 'Y' or 'Z' or 'A')
        {
            return true;
        }

        if (first == 'G' && line.Length >= 2)
        {
            var end = 1;
            while (end < line.Length && char.IsDigit(line[end]))
            {
                end++;
            }

            // G0 to G3 count only with more text after the number. "G01 X5" is motion; a bare
            // "G1", "G4 P1" or "G90" is not.
            if (int.TryParse(line[1..end], out var number) && number <= 3)
            {
                return end < line.Length;
            }
        }

        return false;
    }

    public override void SD_ShowFiles(string fileName)
    {
        if (!HasSdCard)
        {
            throw new NotSupportedException("Esta máquina não possui cartão SD.");
        }

        base.SD_ShowFiles(fileName);
    }

    public override void SD_DeleteFile(string fileName)
    {
        if (!HasSdCard)
        {
            throw new NotSupportedException("Esta máquina não possui cartão SD.");
        }

        base.SD_DeleteFile(fileName);
    }

    /// <summary>
    /// Refused even when a card is present.
    /// </summary>
    public override void SD_DeleteAllFiles(string dirPath = "/")
    {
        throw new NotSupportedException("Esta máquina não possui cartão SD.");
    }

    public override void SD_FrameXY(string fileName)
    {
        throw new NotSupportedException("Esta máquina não possui cartão SD.");
    }

    public override void SD_ExecuteFile(string fileName)
    {
        if (!HasSdCard)
        {
            throw new NotSupportedException("Esta máquina não possui cartão SD.");
        }

        base.SD_ExecuteFile(fileName);
    }

    public override void SD_ListFiles()
    {
        // Without a card, listing does nothing instead of throwing.
        if (!HasSdCard)
        {
            return;
        }

        base.SD_ListFiles();
    }

    public override void EnableFrontDoor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui porta frontal.");
    }

    public override void EnableTemperatureSensor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui sensor de temperatura.");
    }

    public override void EnableWaterLevelSensor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui sensor de nível.");
    }

    public override void EnableWaterFlowSensor(bool enable)
    {
        throw new NotSupportedException("Esta máquina não possui sensor de fluxo.");
    }

    // The Mini has no sensors, cooler, aim laser or mist fade; these do nothing.
    public override void ToggleSensors()
    {
    }

    public override void SetCoolerPointerPwmIdle(int pwm)
    {
    }

    public override void SetCoolerPointerPwmJob(int pwm)
    {
    }

    public override void TurnCoolerOn(int coolerPointerPwmJob)
    {
    }

    public override void TurnCoolerOff(int coolerPointerPwmIdle)
    {
    }

    public override void SetAimLaserPower(int power)
    {
    }

    public override void SetMistPwmFadeDuration(int time_ms)
    {
    }

    public override void EnableMist(bool enable)
    {
        Connection.SendCommand(enable ? "M7" : "M9");
    }

    public override void RequestMachineInfo()
    {
        Connection.SendCommand("$$");
    }

    /// <summary>
    /// A record, so bounds updates can compare rectangles by value.
    /// </summary>
    private sealed record FrameRect(float XMin, float YMin, float XMax, float YMax, char VerticalAxis = 'Y')
    {
        public static FrameRect FromCommand(float x_min, float y_min, float x_max, float y_max, char verticalAxis = 'Y') =>
            new(x_min, -y_min, x_max, -y_max, verticalAxis);
    }
}

using System.Globalization;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Utils;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Utils;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api;

/// <summary>
/// Base command set shared by the cartesian machines. Model subclasses override only the commands
/// that differ, and some do so by throwing NotSupportedException.
/// </summary>
public class CartesianApi : ICartesianApi, IFirmwareApi
{
    /// <summary>
    /// Commands sent after a cancel to clear an alarm. '$X' belongs here and NOT to
    /// every job start: Grbl_ESP32 raises an "unlock alarm" notification on every
    /// '$X', and the LightBurn bridge turns that into the big unlock warning. One
    /// cancel is enough, every job start is not.
    /// </summary>
    protected virtual IEnumerable<string> CancelCleanupCommands => ["$X"];

    /// <summary>
    /// Tiempo de espera tras enviar el soft-reset (<c>0x18</c>) antes de mandar
    /// <c>$X</c> en <see cref="CancelJob"/>. Evita enviar a la cola del ESP
    /// un comando que el firmware ignora porque todavía no salió del reset.
    /// </summary>
    private const int UnlockDelayMs = 800;

    /// <summary>
    /// Firmware can briefly reject the first <c>$X</c> right after the jog or streamer
    /// was cleared. A short delayed retry avoids leaving the manual CNC controls unusable
    /// after a stop even though the motion itself did stop.
    /// </summary>
    private const int UnlockRetryDelayMs = 1000;

    /// <summary>
    /// Grbl may poll several times while it is still aborting motion and changing state from
    /// Hold to Alarm. Keep retrying until a final non-alarm state is observed, capped so a
    /// command-capable but faulted machine cannot spin forever.
    /// </summary>
    private const int UnlockAttempts = 10;

    /// <summary>
    /// <see cref="CancelJob"/> raises the ready state immediately, but the clear-alarm
    /// retry keeps running detached in the background until some attempt observes a
    /// non-alarm state (Grbl -> Idle) or gives up after <see cref="UnlockAttempts"/>.
    /// Later jobs wait for this task before they are sent.
    /// </summary>
    protected Task CancelCleanupTask { get; set; } = Task.CompletedTask;

    protected IConnection Connection;

    public CartesianApi(IConnection connection)
    {
        Connection = connection;
    }

    public virtual void SetStart()
    {
        Connection.SendCommand("[ESP568]");
    }

    public virtual Task Fire()
    {
        Connection.SendCommand("[ESP567]");
        return Task.CompletedTask;
    }


    /// <summary>
    /// Stream activo del ultimo job SD enviado por linea. Cancelarlo aborta el
    /// envio sin terminar: el job se mata en la placa y no se encola ni ejecuta
    /// lo que quedaba.
    /// </summary>
    protected GrblJobStreamer? ActiveStream { get; set; }

    public virtual void CancelJob()
    {
        // Abort an in-flight streamed job first, failing its pending commands and
        // silencing its ack handlers. Without this the aborted upload/stream keeps
        // awaiting acks the firmware no longer produces and its continuation races
        // the unlock $X / jog below -> a job that hangs the machine.
        ActiveStream?.Cancel();
        // Queued commands are dropped before the reset goes out, so nothing issued before the
        // cancel can reach the firmware after it.
        Connection.CancelPendingCommands();
        // The wait starts before the 0x18 byte is written, so an override that watches replies is
        // already listening when the reset answer arrives.
        var softResetDone = WaitForSoftReset();
        Connection.SendCommand("\u0018");
        // The soft-reset aborts the firmware buffer and leaves Grbl in Alarm.
        // Clear the alarm right after the reset, against the real state, instead of
        // blind-firing $X once. Delegated through CancelCleanupCommands so machines
        // can change the commands sent.
        CancelCleanupTask = CompleteCancelCleanupAsync(softResetDone);
    }

    /// <summary>
    /// How long <see cref="CancelJob"/> waits for the soft-reset to take before it
    /// starts clearing. The base implementation is a fixed delay.
    /// </summary>
    protected virtual Task WaitForSoftReset() => Task.Delay(UnlockDelayMs);

    /// <summary>
    /// Background half of <see cref="CancelJob"/>: clears the Alarm the soft-reset
    /// left behind, retrying while the alarm is still reported and stopping at the
    /// first non-alarm state. Faults here cannot surface anywhere useful (the UI
    /// already moved on), hence the catch-all.
    /// </summary>
    private async Task CompleteCancelCleanupAsync(Task softResetDone)
    {
        try
        {
            await softResetDone;

            // inAlarm stays null until a status report arrives. Reports sent during the reset wait
            // are not seen, because the subscription only starts here.
            bool? inAlarm = null;
            using var statusWatch = Connection.MessageReceived.Subscribe(msg =>
            {
                // <Alarm|...> / <Alarm:1> mean still faulted; only "<Idle" clears it.
                if (msg.Contains("<Alarm"))
                    inAlarm = true;
                else if (msg.Contains("<Idle"))
                    inAlarm = false;
            });

            for (var attempt = 0; attempt < UnlockAttempts; attempt++)
            {
                // Pace the retries through the streamer instead of raw Connection
                // writes, so each $X is awaited before the next attempt.
                var unlock = new GrblJobStreamer(Connection, CancelCleanupAckTimeout);
                await unlock.RunAsync(CancelCleanupCommands!);
                await Task.Delay(UnlockRetryDelayMs);
                // Null counts like Idle, so without any status report the loop stops after one
                // attempt. If every ack ran to its 3 s timeout, 10 attempts would take about 10 ×
                // (3 s + 1 s) = 40 s after the 800 ms wait.
                if (inAlarm != true) break;
            }
        }
        catch (Exception)
        {
            // Best-effort cleanup after the job was already canceled. The HMI was
            // released immediately, so failures here must not become an unobserved
            // async fault or reopen the request the operator just stopped.
        }
    }

    private static readonly TimeSpan CancelCleanupAckTimeout = TimeSpan.FromSeconds(3);

    // Grbl real-time feed hold: a single '!' byte pauses the motion the firmware
    // is currently executing. '~' is Grbl's cycle-resume counterpart.
    public virtual void PauseJob()
    {
        Connection.SendCommand("!");
    }

    public virtual void ResumeJob()
    {
        Connection.SendCommand("~");
    }

    public virtual void Restart()
    {
        Connection.SendCommand("[ESP444]RESTART");
    }

    public virtual void Unlock()
    {
        Connection.SendCommand("$x");
    }

    public virtual void ReturnToStart()
    {
        Connection.SendCommand("[ESP569]");
    }

    public virtual void EnableSoftLimit(bool enable)
    {
        string value = enable ? "1" : "0";
        Connection.SendCommand("$20=" + value);
    }

    public virtual void EnableFrontDoor(bool enable)
    {
        string value = enable ? "1" : "0";
        Connection.SendCommand("$50=" + value);
    }

    public string? LastSendError { get; private set; }

    public virtual async Task<bool> SD_SendGcode(string fileName, string filePath, IProgress<int>? progress = null, string? svgPath = null)
    {
        // Cleared up front so a failure message from an earlier upload is never reported for this
        // one.
        LastSendError = null;
        try
        {
            // Waits for cancel cleanup so the upload does not interleave with the retried $X. That
            // task never faults, because its body catches everything.
            await CancelCleanupTask;
            var content = await File.ReadAllTextAsync(filePath);
            content = PrepareGcodeForStreaming(content);
            // The thumbnail goes in after the machine-specific preparation, so
            // PrepareGcodeForStreaming never sees it. StreamGcode sends no thumbnail.
            content = GCodeThumbnailGenerator.InjectIntoGcode(content, svgPath);
            await Connection.UploadFile(fileName, content, progress);
            return true;
        }
        catch (Exception ex)
        {
            // Only upload failures leave a message. Read errors and other exceptions return false
            // with LastSendError still null.
            if (ex is Shared.Services.Machine.Connection.UploadFailedException)
                LastSendError = ex.Message;
            return false;
        }
    }

    public virtual Task SD_ExecuteGcode(string fileName)
    {
        // The name is appended after a slash, so it is taken relative to the card root.
        Connection.SendCommand("[ESP220]/" + fileName);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Envia o job linha a linha via streaming Grbl (character-counting),
    /// independente do autoload do SD.
    /// </summary>
    public virtual async Task<bool> StreamGcode(string filePath, IProgress<int>? progress = null)
    {
        try
        {
            await CancelCleanupTask;
            var content = await File.ReadAllTextAsync(filePath);
            content = PrepareGcodeForStreaming(content);
            var streamer = new GrblJobStreamer(Connection);
            // Single slot: starting another stream replaces this one, and CancelJob then aborts
            // only the newest.
            ActiveStream = streamer;
            try
            {
                return await streamer.RunAsync(content, progress);
            }
            finally
            {
                // Only clear the slot if a newer job hasn't already replaced it.
                if (ReferenceEquals(ActiveStream, streamer)) ActiveStream = null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Hook for machine-specific G-code adjustments applied before streaming. The base
    /// implementation passes the program through unchanged.
    /// </summary>
    protected virtual string PrepareGcodeForStreaming(string content) => content;

    public virtual void SD_ShowFiles(string fileName)
    {
        Connection.SendCommand("[ESP221]/" + fileName);
    }

    public virtual void SD_DeleteFile(string fileName)
    {
        Connection.SendCommand("[ESP215]/" + fileName);
    }

    public virtual void SD_DeleteAllFiles(string dirPath = "/")
    {
        Connection.SendCommand("[ESP205]/" + dirPath);
    }

    public virtual void SD_FrameXY(string fileName)
    {
        Connection.SendCommand("[ESP222]/" + fileName);
    }

    public virtual void SD_ExecuteFile(string fileName)
    {
        Connection.SendCommand("[ESP220]/" + fileName);
    }
    public virtual void SD_ListFiles()
    {
        Connection.SendCommand("[ESP210]");
    }

    // Movimento dos Eixos
    public virtual void JogXY(float x, float y)
    {
        // G91 makes the offsets relative to the current position, G21 reads them in millimetres,
        // and F5000 is the feed in mm/min.
        Connection.SendCommand($"$J=G91 G21 F5000 X{Common.FormatFloat(x)} Y{Common.FormatFloat(y)}");
    }

    public virtual void JogZ(float z)
    {
        Connection.SendCommand($"$J=G91 G21 F5000 Z{Common.FormatFloat(z)}");
    }

    /// <summary>
    /// The default Z means JogRotary and JogZ move the same axis. The letter also selects the
    /// steps-per-mm setting, so overrides change both together.
    /// </summary>
    public virtual char RotaryAxisLetter => 'Z';

    public virtual void JogRotary(float distance)
    {
        Connection.SendCommand($"$J=G91 G21 F{RotaryAxisSpeed.Current} {RotaryAxisLetter}{Common.FormatFloat(distance)}");
    }

    /// <summary>[ESP583]: <c>V</c> diameter in mm (<c>T=D</c>), <c>U=mm</c>, <c>E</c> flag.</summary>
    public virtual void SetRotaryAxis(bool enabled, float diameterMm)
    {
        var v = Common.FormatFloat(diameterMm);
        Connection.SendCommand($"[ESP583]V={v} T=D U=mm E={(enabled ? 1 : 0)}");
    }

    /// <summary>$102/$103: steps-por-mm do eixo girataorio.</summary>
    public virtual void SetRotaryAxisStepsPerMm(decimal stepsPerMm)
    {
        // "0.###" with the invariant culture gives a dot separator and at most three decimals on
        // any locale, e.g. 80.12345 becomes "80.123" and 80 becomes "80".
        Connection.SendCommand($"{MachineRotaryAxis.StepsPerMmSetting(RotaryAxisLetter)}={stepsPerMm.ToString("0.###", CultureInfo.InvariantCulture)}");
    }


    public virtual void Homing()
    {
        Connection.SendCommand("[ESP582]");
    }
    public virtual void EnableAutomaticHoming(bool enable)
    {
        Connection.SendCommand("$51=" + (enable ? "1" : "0"));
    }
    public virtual void JogAbsolute(float x, float y, float z)
    {
        // Same $J driver as the relative jogs, in absolute (G90) coordinates.
        Connection.SendCommand($"$J=G90 G21 F5000 X{Common.FormatFloat(x)} Y{Common.FormatFloat(y)} Z{Common.FormatFloat(z)}");
    }

    public virtual Task FrameXY(float x_min, float y_min, float x_max, float y_max)
    {
        // Y reverso pois na maquina fica invertido
        y_min = -(y_min);
        y_max = -(y_max);

        // Example: a job spanning Y 10..50 is framed with Y0 -10 and Y1 -50, so Y0 is the larger
        // coordinate.
        string gcode = "[ESP570]";
        gcode += "X0=" + Common.FormatFloat(x_min);
        gcode += " Y0=" + Common.FormatFloat(y_min);
        gcode += " X1=" + Common.FormatFloat(x_max);
        gcode += " Y1=" + Common.FormatFloat(y_max);

        Connection.SendCommand(gcode);
        return Task.CompletedTask;
    }

    public virtual Task FrameXZ(float x_min, float y_min, float x_max, float y_max)
    {
        // Y reverso pois na maquina fica invertido
        y_min = -(y_min);
        y_max = -(y_max);

        string gcode = "[ESP570]";
        gcode += "X0=" + Common.FormatFloat(x_min);
        gcode += " Z0=" + Common.FormatFloat(y_min);
        gcode += " X1=" + Common.FormatFloat(x_max);
        gcode += " Z1=" + Common.FormatFloat(y_max);

        Connection.SendCommand(gcode);
        return Task.CompletedTask;
    }


    public virtual void Center(float x_min, float y_min, float x_max, float y_max)
    {
        // Y reverso pois na maquina fica invertido
        y_min = -(y_min);
        y_max = -(y_max);

        // The center is taken after negation: X 0..100 and Y 10..50 move to X 50, Y -30.
        float xCenter = (x_min + x_max) / 2;
        float yCenter = (y_min + y_max) / 2;

        // Absolute jog ($J=G90 G21 F5000) to the center of the job.
        string gcode = "$J=G90 G21 F5000 X" + Common.FormatFloat(xCenter) + " Y" + Common.FormatFloat(yCenter);

        Connection.SendCommand(gcode);
    }

    public virtual void CenterXZ(float x_min, float y_min, float x_max, float y_max)
    {
        // Y reverso pois na maquina fica invertido
        y_min = -(y_min);
        y_max = -(y_max);

        // Same negated midpoint as Center, but the second coordinate drives the rotary axis at the
        // rotary jog speed.
        float xCenter = (x_min + x_max) / 2;
        float yCenter = (y_min + y_max) / 2;

        // X + eixo girataorio são absolutos no frame do job.
        string gcode = $"$J=G90 G21 F{RotaryAxisSpeed.Current} X{Common.FormatFloat(xCenter)} {RotaryAxisLetter}{Common.FormatFloat(yCenter)}";

        Connection.SendCommand(gcode);
    }

    // Watchdog dos motores
    public virtual async Task LockMotorsAsync(bool lockMotors)
    {
        // In Grbl, $1 is the step idle delay: 255 keeps the steppers energised, and 250 releases
        // them 250 ms after motion ends.
        Connection.SendCommand(lockMotors ? "$1=255" : "$1=250");

        await Task.Delay(100);
        // O JogXY é apenas para "acordar" os motores após o delay
        JogXY(0.01f, 0);
        await Task.Delay(100);
        // The reverse nudge cancels the first, so the net displacement is 0.01 - 0.01 = 0 mm.
        JogXY(-0.01f, 0);
    }

    // Sensores
    public virtual void ToggleSensors()
    {
        // Sends the same character on every call, so this cannot force the sensors on or off. The
        // result depends on the firmware's current state.
        string gcode = "¢";
        Connection.SendCommand(gcode);
    }

    public virtual void EnableTemperatureSensor(bool enable)
    {
        string status = enable ? "On" : "Off";
        string gcode = "$Sensors/EnableTherm=" + status;
        Connection.SendCommand(gcode);
    }

    public virtual void EnableWaterLevelSensor(bool enable)
    {
        string status = enable ? "On" : "Off";
        string gcode = "$Sensors/EnableWaterLevel=" + status;
        Connection.SendCommand(gcode);
    }

    public virtual void EnableWaterFlowSensor(bool enable)
    {
        string status = enable ? "On" : "Off";
        string gcode = "$Sensors/EnableWaterFlowRate=" + status;
        Connection.SendCommand(gcode);
    }

    // Ponteiro de intensidade da agua no cooler (valor PWM de 0 a 255)
    // Idle (manual): chamado quando liga o rio sem job rodando
    public virtual void SetCoolerMode_Idle(CoolerPointerMode coolerMode)
    {
        // The enum's numeric value is used directly as the PWM, so its members must stay within
        // 0..255.
        SetCoolerPointerPwmIdle((int)coolerMode);
    }

    public virtual void SetCoolerPointerPwmIdle(int pwm)
    {
        string gcode = "$Actuators/CoolerPointerPwmIdle=" + pwm.ToString();
        Connection.SendCommand(gcode);
    }

    // Job (durante execucao)
    public virtual void SetCoolerMode_Job(CoolerPointerMode coolerMode)
    {
        SetCoolerPointerPwmJob((int)coolerMode);
    }

    public virtual void SetCoolerPointerPwmJob(int pwm)
    {
        string gcode = "$Actuators/CoolerPointerPwmJob=" + pwm.ToString();
        Connection.SendCommand(gcode);
    }

    // Ponteiro de laser
    public virtual void SetAimLaserPower(int power)
    {
        string gcode = "$52=" + power.ToString();
        Connection.SendCommand(gcode);
    }

    // Velocidade do Spindle
    public virtual void SetSpindleSpeedCoefficient(float coefficient)
    {
        string gcode = "$49=" + Common.FormatFloat(coefficient);
        Connection.SendCommand(gcode);
    }

    // Cooler/rio (water cooling)
    public virtual void TurnCoolerOn(CoolerPointerMode coolerMode = CoolerPointerMode.high)
    {
        TurnCoolerOn((int)coolerMode);
    }

    public virtual void TurnCoolerOn(int coolerPointerPwmJob)
    {
        // The job PWM is set before M8, so the pointer already shows the requested level when
        // cooling starts.
        SetCoolerPointerPwmJob(coolerPointerPwmJob);
        Connection.SendCommand("M8");
    }

    public virtual void TurnCoolerOff()
    {
        // Switching off resets the idle pointer to PWM 40 before M9.
        TurnCoolerOff(40);
    }

    public virtual void TurnCoolerOff(int coolerPointerPwmIdle)
    {
        SetCoolerPointerPwmIdle(coolerPointerPwmIdle);
        Connection.SendCommand("M9");
    }

    // Nebulizador (mist) independente do cooler
    public virtual void EnableMist(bool enable)
    {
        string mistCommand = enable ? "[ESP572]" : "[ESP573]";
        // In G-code, M9 turns off all coolant, so disabling mist also stops a cooler started with
        // M8.
        string gcode = enable ? "M7" : "M9";

        Connection.SendCommand(mistCommand);
        Connection.SendCommand(gcode);
    }

    public virtual void SetMistPwmFadeDuration(int time_ms)
    {
        string gcode = "$Actuators/MistPwmFadeDuration=" + time_ms.ToString();
        Connection.SendCommand(gcode);
    }
    // Informações da Máquina
    public virtual void RequestMachineInfo()
    {
        Connection.SendCommand("[ESP571]");
    }
}

/*
 * Runs a set of independent checks on a Galvo marker through the passed GalvoApi. Each check turns
 * what the machine reports into a MachineTestOutcome: pass, warn, fail, or a question the user
 * must confirm. The checks share no state except the two Z constants: ZJogDistanceMm sets the jog
 * size, and ZPositionToleranceMm sets the error allowed for homing and jog positions. The Light
 * test hands StopExecutionAsync to its confirmation outcome, and the motor-lock test reapplies the
 * initial lock state in a finally block. Numbers in messages use the invariant culture with at
 * most two decimals.
 */
using System.Globalization;
using System.IO;
using DorleLix.Modules.Shared.Components.MachineTests;
using GalvoGarritixDLL.Models;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Conjunto de testes verificáveis para marcadoras Galvo.
///
/// Cada teste pergunta algo à própria máquina; o resultado é sempre o que a
/// máquina reportou.
/// </summary>
public static class GalvoMachineTestRunner
{
    /// <summary>
    /// Marcação do quadrado de teste do Light: 10 x 10 mm, centrado na origem.
    /// </summary>
    public const string LightSquareGcode =
        "; TelraVik - teste de offset do Light 10 x 10 mm\r\n" +
        "G90\r\n" +
        "G21\r\n" +
        "M5 S0\r\n" +
        "G1 X-5 Y-5\r\n" +
        "M3 S1\r\n" +
        "G1 X5 Y-5\r\n" +
        "G1 X5 Y5\r\n" +
        "G1 X-5 Y5\r\n" +
        "G1 X-5 Y-5\r\n" +
        "M5 S0";

    /// <summary>Deslocamento usado no sobe-e-desce do eixo Z.</summary>
    internal const double ZJogDistanceMm = 5d;

    /// <summary>Tolerância para considerar que o eixo voltou à posição inicial após o jog.</summary>
    internal const double ZPositionToleranceMm = 0.5d;

    /// <summary>
    /// A null status or a blank StatusStr counts as no answer and is checked before the enum. A
    /// Disconnected result therefore still means the API replied. Ready and Working both pass, and
    /// any other enum value fails and quotes the raw StatusStr.
    /// </summary>
    public static async Task<MachineTestOutcome> RunControllerStatusAsync(GalvoApi api)
    {
        var status = await api.GetMachineStatusAsync();
        if (string.IsNullOrWhiteSpace(status?.StatusStr))
            return MachineTestOutcome.Fail("A controladora não respondeu ao pedido de status.");

        return status.Status switch
        {
            MachineStatus.MachineStatusEnum.Ready => MachineTestOutcome.Pass(
                $"A controladora respondeu: conectada e parada."),
            MachineStatus.MachineStatusEnum.Working => MachineTestOutcome.Pass(
                $"A controladora respondeu: conectada e ocupada."),
            MachineStatus.MachineStatusEnum.Disconnected => MachineTestOutcome.Fail(
                "A API respondeu, mas a controladora está desconectada (confira o cabo USB e se a máquina está ligada)."),
            _ => MachineTestOutcome.Fail($"Status da controladora não reconhecido: \"{status.StatusStr}\"."),
        };
    }

    /// <summary>
    /// Passes whenever the Controller block exists. A missing Power, MarkSpeed or LightSpeed does
    /// not fail the test; it is shown as "não informada" by Format.
    /// </summary>
    public static async Task<MachineTestOutcome> RunParametersAsync(GalvoApi api)
    {
        var parameters = await api.GetParametersAsync();
        var controller = parameters?.Controller;
        if (controller is null)
            return MachineTestOutcome.Fail("A controladora não devolveu os parâmetros de marcação.");

        // For example, Power 80 and MarkSpeed 1000.5 read "potência 80%, velocidade de marcação
        // 1000.5 mm/s".
        return MachineTestOutcome.Pass(
            $"Parâmetros lidos: potência {Format(controller.Power, "%")}, velocidade de marcação {Format(controller.MarkSpeed, " mm/s")}, " +
            $"velocidade do Light {Format(controller.LightSpeed, " mm/s")}.");
    }

    /// <summary>
    /// Both paths are fetched first. They are then checked from the widest failure to the
    /// narrowest: both missing, then only the correction file, then only the settings file. The
    /// pass message shows file names only, without folders.
    /// </summary>
    public static async Task<MachineTestOutcome> RunMachineFilesAsync(GalvoApi api)
    {
        var settingsPath = await api.GetSettingsPathAsync();
        var correctionPath = await api.GetCorrectionFilePathAsync();

        if (string.IsNullOrWhiteSpace(settingsPath) && string.IsNullOrWhiteSpace(correctionPath))
            return MachineTestOutcome.Fail("A controladora não informou o arquivo de configurações nem o de correção (.cor).");

        if (string.IsNullOrWhiteSpace(correctionPath))
            return MachineTestOutcome.Fail("A controladora não informou o arquivo de correção (.cor): a marcação sai sem correção de campo.");

        if (string.IsNullOrWhiteSpace(settingsPath))
            return MachineTestOutcome.Fail("A controladora não informou o arquivo de configurações.");

        return MachineTestOutcome.Pass(
            $"Configurações: {Path.GetFileName(settingsPath)}; correção: {Path.GetFileName(correctionPath)}.");
    }

    /// <summary>
    /// The Bluetooth link is checked before any Z status is requested. When the link is down, a
    /// non-blank LastError is trimmed and appended in parentheses.
    /// </summary>
    public static async Task<MachineTestOutcome> RunEspConnectionAsync(GalvoApi api)
    {
        var bluetooth = await api.GetEspBluetoothStatusAsync();
        if (bluetooth is null || !bluetooth.Connected)
        {
            var reason = string.IsNullOrWhiteSpace(bluetooth?.LastError) ? string.Empty : $" ({bluetooth.LastError.Trim()})";
            return MachineTestOutcome.Fail($"O módulo do eixo Z não está conectado por Bluetooth{reason}. Confira a aba Bluetooth.");
        }

        var z = await api.GetZStatusAsync();
        // With the link up, a Z status that carries no firmware version ends as a warning, not a
        // failure.
        var firmware = string.IsNullOrWhiteSpace(z?.FirmwareVersion) ? null : z!.FirmwareVersion!.Trim();
        // The device is named by DeviceName, falling back to DeviceAddress when the name is blank.
        var device = string.IsNullOrWhiteSpace(bluetooth.DeviceName) ? bluetooth.DeviceAddress : bluetooth.DeviceName;
        return firmware is null
            ? MachineTestOutcome.Warn($"Bluetooth conectado ({device}), mas o módulo do eixo Z não respondeu ao pedido de status.")
            : MachineTestOutcome.Pass($"Módulo do eixo Z conectado por Bluetooth ({device}), firmware {firmware}.");
    }

    /// <summary>
    /// A non-empty door state is not judged by code. It becomes a question with one message for a
    /// confirming answer and one for a denying answer.
    /// </summary>
    public static async Task<MachineTestOutcome> RunDoorSensorAsync(GalvoApi api)
    {
        var state = (await api.GetDoorStateAsync())?.Trim();
        if (string.IsNullOrEmpty(state))
            return MachineTestOutcome.Fail("A máquina não informou o estado da tampa.");

        return MachineTestOutcome.NeedsConfirmation(
            $"O sensor da tampa informou: \"{state}\". Isso confere com a tampa da máquina agora?",
            $"O sensor da tampa informou \"{state}\" e o usuário confirmou que confere com a tampa.",
            $"O sensor da tampa informou \"{state}\", mas o usuário observou que não confere com a tampa.");
    }

    /// <summary>
    /// The steps run in a fixed order: stop any execution, overwrite gcodePath with
    /// LightSquareGcode, point the machine at that path, then start the Light. The square runs from
    /// (-5,-5) to (5,5) mm, with the beam off while moving to the first corner. StopExecutionAsync
    /// is passed as the confirmation's final argument.
    /// </summary>
    public static async Task<MachineTestOutcome> RunLightAsync(GalvoApi api, string gcodePath)
    {
        // Para qualquer execução anterior e grava o quadrado em caminho próprio do teste.
        await api.StopExecutionAsync();
        await File.WriteAllTextAsync(gcodePath, LightSquareGcode);
        await api.SetGCodePathAsync(gcodePath);
        await api.ExecuteLightAsync();

        return MachineTestOutcome.NeedsConfirmation(
            "O Light foi ligado. Observe a mesa: apareceu um quadrado vermelho de 10 x 10 mm no centro do campo?",
            "Light ligado e o usuário observou o quadrado de 10 x 10 mm no centro do campo.",
            "Light ligado, mas o usuário não observou o quadrado de 10 x 10 mm no centro do campo.",
            api.StopExecutionAsync);
    }

    /// <summary>
    /// Checked in order: Bluetooth communication first, then control by any other transport. A
    /// Transport of "2pins", in any letter case, picks the two-pin message. No reply and no
    /// communication both end as warnings, not failures.
    /// </summary>
    public static async Task<MachineTestOutcome> RunConveyorAsync(GalvoApi api)
    {
        var status = await api.GetConveyorStatusAsync();
        if (status is null)
            return MachineTestOutcome.Warn("A API não respondeu ao status da esteira.");

        if (status.CommunicationOkBle)
            return MachineTestOutcome.Pass("Esteira respondendo por Bluetooth.");

        if (status.ControlOk)
        {
            var viaPins = string.Equals(status.Transport, "2pins", StringComparison.OrdinalIgnoreCase);
            return MachineTestOutcome.Pass(viaPins
                ? "Esteira controlada pelos 2 pinos."
                : "Esteira controlada pelo modo alternativo (sem Bluetooth).");
        }

        var reason = string.IsNullOrWhiteSpace(status.Message) ? "sem resposta" : status.Message.Trim();
        return MachineTestOutcome.Warn($"Sem comunicação com a esteira ({reason}). Se esta máquina não usa esteira, ignore.");
    }

    /// <summary>
    /// Records the starting lock state, then locks and reads back, then unlocks and reads back. It
    /// passes only when the readbacks are exactly true then false, and either null gives a warning.
    /// The finally block runs on every exit, including exceptions, but it reapplies the initial
    /// state only when that state was reported.
    /// </summary>
    public static async Task<MachineTestOutcome> RunZMotorLockAsync(GalvoApi api)
    {
        var initial = (await api.GetZStatusAsync())?.MotorLocked;

        try
        {
            await api.SetZMotorLockAsync(true);
            var locked = (await api.GetZStatusAsync())?.MotorLocked;

            await api.SetZMotorLockAsync(false);
            var unlocked = (await api.GetZStatusAsync())?.MotorLocked;

            if (locked is null || unlocked is null)
                return MachineTestOutcome.Warn("Os comandos de travar/destravar foram aceitos, mas o módulo do eixo Z não informou o estado do motor.");

            var ok = locked == true && unlocked == false;
            return ok
                ? MachineTestOutcome.Pass("O motor do eixo Z travou e destravou (confirmado pelo status do módulo).")
                : MachineTestOutcome.Fail($"O motor do eixo Z não seguiu o comando (travar → {DescribeLock(locked)}, destravar → {DescribeLock(unlocked)}).");
        }
        finally
        {
            // Restaura o estado de trava em que a máquina estava antes do teste.
            if (initial is bool restore)
                await api.SetZMotorLockAsync(restore);
        }
    }

    /// <summary>
    /// Homes first, then reads the position, which must lie within ZPositionToleranceMm of zero.
    /// For example, -0.3 mm passes and 0.6 mm fails.
    /// </summary>
    public static async Task<MachineTestOutcome> RunZHomingAsync(GalvoApi api)
    {
        await api.HomeZAsync();
        var position = (await api.GetZStatusAsync())?.PositionMm;
        if (position is null)
            return MachineTestOutcome.Warn("O homing foi aceito, mas o módulo do eixo Z não informou a posição.");

        var zero = position!.Value;
        return Math.Abs(zero) <= ZPositionToleranceMm
            ? MachineTestOutcome.Pass($"Homing do eixo Z concluído (posição {zero.ToString("0.##", CultureInfo.InvariantCulture)} mm).")
            : MachineTestOutcome.Fail($"Depois do homing o eixo Z ficou em {zero.ToString("0.##", CultureInfo.InvariantCulture)} mm (esperado 0).");
    }

    /// <summary>
    /// Moves up, then down, by ZJogDistanceMm. Each step prefers the position in the move response
    /// and falls back to a fresh status query. A non-blank Warning fails at once, so after a failed
    /// rise no down move is sent.
    /// </summary>
    public static async Task<MachineTestOutcome> RunZJogAsync(GalvoApi api)
    {
        var beforeStatus = await api.GetZStatusAsync();
        var start = beforeStatus?.PositionMm;

        var up = await api.MoveZAsync("up", ZJogDistanceMm);
        if (!string.IsNullOrWhiteSpace(up?.Warning))
            return MachineTestOutcome.Fail($"O eixo Z não subiu: {up!.Warning!.Trim()}");
        var afterUp = up?.PositionMm ?? (await api.GetZStatusAsync())?.PositionMm;

        var down = await api.MoveZAsync("down", ZJogDistanceMm);
        if (!string.IsNullOrWhiteSpace(down?.Warning))
            return MachineTestOutcome.Fail($"O eixo Z não desceu: {down!.Warning!.Trim()}");
        var afterDown = down?.PositionMm ?? (await api.GetZStatusAsync())?.PositionMm;

        if (start is null || afterUp is null || afterDown is null)
            return MachineTestOutcome.Warn("Os movimentos foram aceitos, mas o módulo do eixo Z não informou a posição para conferir.");

        var origin = start.Value;
        // Example: start 10, after the rise 14.8, after the descent 10.2. The rise is 4.8, off by
        // 0.2 from 5, which is within 0.5, and the return error is 0.2, so the test passes. A rise
        // to 15.6 would be off by 0.6 and would fail.
        var riseMm = afterUp.Value - origin;
        var returnErrorMm = Math.Abs(afterDown.Value - origin);

        // This local helper hides the class-level Format(float?, string) inside this method and is
        // applied to double values.
        string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        if (Math.Abs(riseMm - ZJogDistanceMm) > ZPositionToleranceMm)
            return MachineTestOutcome.Fail($"O eixo Z andou {Format(riseMm)} mm ao subir (esperado {Format(ZJogDistanceMm)} mm).");

        return returnErrorMm <= ZPositionToleranceMm
            ? MachineTestOutcome.Pass($"Eixo Z subiu {Format(riseMm)} mm e voltou (desvio {Format(returnErrorMm)} mm).")
            : MachineTestOutcome.Fail($"Eixo Z não voltou à posição inicial (desvio {Format(returnErrorMm)} mm).");
    }

    /// <summary>
    /// Appends the unit directly after the number, so a unit needing a space carries it. For
    /// example, 12.5f with " mm/s" gives "12.5 mm/s", and 100f with "%" gives "100%".
    /// </summary>
    private static string Format(float? value, string unit)
        => value is null ? "não informada" : value.Value.ToString("0.##", CultureInfo.InvariantCulture) + unit;

    /// <summary>
    /// Turns a lock readback into the Portuguese word used in the failure message, with null shown
    /// as no reply.
    /// </summary>
    private static string DescribeLock(bool? locked)
        => locked switch
        {
            true => "travado",
            false => "destravado",
            _ => "sem resposta",
        };
}

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using ReactiveUI;
using System.Reactive.Threading.Tasks;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Components.MachineTests;

namespace DorleLix.Modules.Cartesian.Services.Machine;

/// <summary>
/// Testes automatizados executados pela tela "Testador de Máquinas".
/// Cada método recebe um <see cref="CartesianController"/> já conectado a uma máquina real e exercita
/// um comando/função de firmware, verificando a resposta de forma automática ou guiada ao usuário.
/// </summary>
public static class MachineTestRunner
{
    /// <summary>
    /// The jog test moves this far out and back, and the pass message names it.
    /// </summary>
    private const float JogTestDistanceMm = 5f;
    /// <summary>
    /// This is an inclusive limit on the 3D distance between the start and end positions.
    /// </summary>
    private const float JogPositionToleranceMm = 0.5f;

    /// <summary>Estados de máquina que indicam uma situação de erro/alarme.</summary>
    private static readonly MachineState[] ErrorStates =
    {
        MachineState.Alarm,
        MachineState.SensorError,
        MachineState.SensorErrorTemperature,
        MachineState.SensorErrorWaterLevel,
        MachineState.SensorErrorWaterFlow,
    };

    /// <summary>Estados em que a máquina está em situação de segurança/erro.</summary>
    public static bool IsSafetyBlockingState(MachineState state) => state switch
    {
        MachineState.DoorOpen => true,
        MachineState.SensorErrorTemperature => true,
        MachineState.SensorErrorWaterLevel => true,
        MachineState.SensorErrorWaterFlow => true,
        MachineState.SensorError => true,
        _ => false,
    };

    /// <summary>Handshake: pede informações da máquina e espera as informações do firmware.</summary>
    public static async Task<MachineTestOutcome> RunHandshakeAsync(CartesianController controller)
    {
        // Models whose API is not cartesian fail immediately and nothing is sent to the machine.
        if (controller.Api is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        var context = controller.Context;
        try
        {
            // Subscribing before RequestMachineInfo means a fast reply can't be missed. Skip(1)
            // drops the value WhenAnyValue replays on subscribe, so an Info stored from an earlier
            // request never counts as this reply.
            var infoTask = context.Settings.WhenAnyValue(s => s.Info)
                .Skip(1)
                .Where(info => info is not null)
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(5))
                .ToTask();

            api.RequestMachineInfo();
            var info = await infoTask;
            // A null Info or a blank version is shown as "desconhecida" instead of failing the
            // test.
            var version = string.IsNullOrWhiteSpace(info?.Version) ? "desconhecida" : info!.Version;
            return MachineTestOutcome.Pass($"A máquina respondeu ao pedido de informações (firmware {version}).");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("A máquina não respondeu ao pedido de informações em 5s.");
        }
    }

    /// <summary>Envia um arquivo de teste ao cartão SD, lista os arquivos e remove o arquivo de teste.</summary>
    public static async Task<MachineTestOutcome> RunSdCardAsync(CartesianController controller)
    {
        IFirmwareApi firmwareApi = controller.Api;
        if (firmwareApi is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        var context = controller.Context;
        var tempPath = Path.Combine(Path.GetTempPath(), $"dorlelix-sdtest-{Guid.NewGuid():N}.g");
        try
        {
            await File.WriteAllTextAsync(tempPath, "; DorleLix - arquivo de teste automatizado\nG21\n");

            // The name on the card is fixed, independent of the local temp file name. Listing and
            // deletion both look for this same name.
            if (!await api.SD_SendGcode("DSTEST.G", tempPath))
            {
                return MachineTestOutcome.Fail("A máquina recusou o envio do arquivo de teste para o cartão SD.");
            }

            // No WiFi a listagem é pedida até 3 vezes, com 1s de intervalo, até o arquivo aparecer;
            // na USB a primeira resposta basta.
            bool viaWiFi = controller.Connection is WiFiConnection;
            // Over USB there is one listing request with no delay. Over WiFi there are up to
            // three, 1s apart.
            int attempts = viaWiFi ? 3 : 1;
            bool found = false;
            // The loop stops as soon as the file is found. Over WiFi with three misses, this adds
            // at most 2s of delay between the three requests.
            for (int attempt = 0; attempt < attempts && !found; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(1000);
                }

                var snapshot = await context.Interpreter.RequestSdFileListAsync(api.SD_ListFiles);
                found = snapshot.Files.Any(f => f.FileName.Equals("DSTEST.G", StringComparison.OrdinalIgnoreCase));
            }

            // A remoção aguarda a confirmação específica do firmware.
            await SendCommandAndWaitAsync(context.Interpreter, () => api.SD_DeleteFile("DSTEST.G"));

            return found
                ? MachineTestOutcome.Pass("Arquivo de teste enviado, listado e removido do cartão SD com sucesso.")
                : MachineTestOutcome.Fail("O arquivo de teste foi enviado, mas não apareceu na listagem do cartão SD.");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("A máquina não respondeu à listagem/remoção do arquivo no cartão SD.");
        }
        catch (InvalidOperationException)
        {
            return MachineTestOutcome.Fail("Já existe outro comando aguardando confirmação da máquina; tente novamente.");
        }
        finally
        {
            // The local temp file is removed on every path, including a refused upload. The Guid
            // in its name keeps concurrent runs from sharing a local file.
            try { File.Delete(tempPath); } catch { /* limpeza best-effort do arquivo local */ }
        }
    }

    /// <summary>Aguarda uma leitura do sensor de temperatura e avalia se o valor é plausível.</summary>
    public static async Task<MachineTestOutcome> RunTemperatureSensorAsync(CartesianController controller)
    {
        try
        {
            var raw = await WaitForNonEmptySensorValueAsync(controller.Context.Sensors.WhenAnyValue(s => s.Therm));
            if (!TryParseNumber(raw, out double value))
            {
                return MachineTestOutcome.Fail($"Leitura de temperatura não numérica: \"{raw}\".");
            }

            // Readings from -10 to 80 inclusive pass. A number outside that range is only a
            // warning, since the sensor did answer. Non-numeric text fails.
            return value >= -10 && value <= 80
                ? MachineTestOutcome.Pass($"Temperatura lida: {value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} ºC.")
                : MachineTestOutcome.Warn($"Temperatura fora da faixa plausível: {value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} ºC.");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("Nenhuma leitura de temperatura recebida em 5s.");
        }
    }

    /// <summary>Aguarda uma leitura do sensor de nível (reservatório).</summary>
    public static async Task<MachineTestOutcome> RunWaterLevelSensorAsync(CartesianController controller)
    {
        try
        {
            var raw = await WaitForNonEmptySensorValueAsync(controller.Context.Sensors.WhenAnyValue(s => s.Level));
            var normalized = raw.Trim();
            // "1"/"0" and "true"/"false" (case-insensitive) are accepted. Both levels pass,
            // because this checks that the sensor responds, not that the tank is full.
            bool hasLevel = normalized == "1" || normalized.Equals("true", StringComparison.OrdinalIgnoreCase);
            bool noLevel = normalized == "0" || normalized.Equals("false", StringComparison.OrdinalIgnoreCase);

            return hasLevel || noLevel
                ? MachineTestOutcome.Pass($"Sensor de nível respondendo: {(hasLevel ? "nível OK" : "sem nível")}.")
                : MachineTestOutcome.Fail($"Leitura de nível não reconhecida: \"{raw}\".");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("Nenhuma leitura do sensor de nível recebida em 5s.");
        }
    }

    /// <summary>Liga a bomba e aguarda a leitura do sensor de fluxo (Flowrate) acusar fluxo de água.</summary>
    public static async Task<MachineTestOutcome> RunWaterFlowSensorAsync(CartesianController controller)
    {
        IFirmwareApi firmwareApi = controller.Api;
        if (firmwareApi is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        var context = controller.Context;
        try
        {
            api.EnableMist(true);

            // Unparsable readings become null and are dropped by "is > 0", as are zero and
            // negative values. Only a positive number completes the wait.
            var flowValue = await context.Sensors.WhenAnyValue(s => s.Flowrate)
                .Select(raw => TryParseNumber(raw, out double v) ? (double?)v : null)
                .Where(v => v is > 0)
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(10))
                .ToTask();

            return MachineTestOutcome.Pass($"Fluxo de água detectado com a bomba ligada: {flowValue:0.#}%.");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("Nenhum fluxo de água detectado com a bomba ligada em 10s.");
        }
        finally
        {
            // Evita deixar a bomba funcionando sozinha em caso de erro/exceção no meio do caminho.
            api.EnableMist(false);
        }
    }

    /// <summary>Aguarda a máquina detectar a tampa abrindo e depois fechando.</summary>
    public static async Task<MachineTestOutcome> RunDoorSensorAsync(CartesianController controller)
    {
        var states = controller.Context.States;
        try
        {
            await states.WhenAnyValue(s => s.CurrentState)
                .Where(s => s == MachineState.DoorOpen)
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(20))
                .ToTask();

            // WhenAnyValue replays the current state, so this completes at once if the lid was
            // already closed by the time DoorOpen was seen. Any state outside
            // IsSafetyBlockingState counts as closed, including Alarm, which is not in that list.
            await states.WhenAnyValue(s => s.CurrentState)
                .Where(s => !IsSafetyBlockingState(s))
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(20))
                .ToTask();

            await Task.Delay(500);
            return MachineTestOutcome.Pass("A máquina detectou a tampa abrindo e depois fechando.");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("Tempo esgotado aguardando abrir e fechar a tampa (20s cada etapa).");
        }
    }

    /// <summary>Liga e desliga o cooler/pointer, confirmando cada comando no firmware.</summary>
    public static async Task<MachineTestOutcome> RunCoolerPointerAsync(CartesianController controller)
    {
        IFirmwareApi firmwareApi = controller.Api;
        if (firmwareApi is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        var interpreter = controller.Context.Interpreter;
        try
        {
            // Each command waits for its own firmware confirmation. The off command is sent only
            // after the on command is confirmed and 300ms have passed.
            await SendCommandAndWaitAsync(interpreter, () => api.TurnCoolerOn(CoolerPointerMode.high));
            await Task.Delay(300);
            await SendCommandAndWaitAsync(interpreter, () => api.TurnCoolerOff());
            return MachineTestOutcome.Pass("O firmware confirmou os comandos de ligar e desligar o cooler/pointer.");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("A máquina não confirmou o comando do cooler/pointer.");
        }
        catch (InvalidOperationException)
        {
            return MachineTestOutcome.Fail("Já existe outro comando aguardando confirmação da máquina; tente novamente.");
        }
    }

    /// <summary>Liga o exaustor (mist) e aguarda confirmação visual do usuário.</summary>
    public static Task<MachineTestOutcome> RunMistAsync(CartesianController controller)
    {
        IFirmwareApi firmwareApi = controller.Api;
        if (firmwareApi is not ICartesianApi api)
        {
            return Task.FromResult(MachineTestOutcome.Fail("API indisponível para este modelo de máquina."));
        }

        // The prior mist state is captured before turning it on, so revert restores it instead of
        // forcing it off.
        bool wasOn = controller.Context.Actuators.MistOn;
        api.EnableMist(true);
        return Task.FromResult(MachineTestOutcome.NeedsConfirmation(
            "Comando para ligar o exaustor foi enviado. Observe a máquina: o exaustor ligou?",
            passedDetail: "Comando para ligar o exaustor foi enviado e o usuário observou que o exaustor ligou.",
            failedDetail: "Comando para ligar o exaustor foi enviado, mas o usuário observou que o exaustor não ligou.",
            onConfirmed: () =>
            {
                api.EnableMist(wasOn);
                return Task.CompletedTask;
            }));
    }

    /// <summary>Trava e destrava os motores (sem confirmação elétrica do estado real).</summary>
    public static async Task<MachineTestOutcome> RunMotorLockAsync(CartesianController controller)
    {
        IFirmwareApi firmwareApi = controller.Api;
        if (firmwareApi is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        try
        {
            // Any exception from either call becomes a Fail. Success means only that both calls
            // returned, not that the motors changed state.
            await api.LockMotorsAsync(true);
            await Task.Delay(200);
            await api.LockMotorsAsync(false);
            return MachineTestOutcome.Pass("Comandos de travar/destravar motores enviados sem erro (sem confirmação elétrica do firmware).");
        }
        catch (Exception ex)
        {
            return MachineTestOutcome.Fail($"Erro ao travar/destravar motores: {ex.Message}");
        }
    }

    /// <summary>Dispara a mira e pede confirmação visual ao usuário.</summary>
    public static async Task<MachineTestOutcome> RunAimLaserAsync(CartesianController controller)
    {
        IFirmwareApi firmwareApi = controller.Api;
        if (firmwareApi is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        var states = controller.Context.States;
        await FireWhenIdleAsync(api, states);

        return MachineTestOutcome.NeedsConfirmation(
            "Disparo da mira enviado. Observe a máquina: o ponto do laser de mira acendeu?",
            passedDetail: "Disparo da mira enviado e o usuário observou que o ponto do laser de mira acendeu.",
            failedDetail: "Disparo da mira enviado, mas o usuário observou que o ponto do laser de mira não acendeu.",
            onConfirmed: controller.Api is Api.RalneLinApi or Api.LandeVoApi ? () => FireWhenIdleAsync(api, states) : null);
    }

    /// <summary>
    /// Aguarda (até 5s) a máquina entrar em <see cref="MachineState.Idle"/> e dispara a mira.
    /// </summary>
    private static async Task FireWhenIdleAsync(ICartesianApi api, States states)
    {
        // The 300ms wait runs before the Idle wait on every call, including the revert path. A
        // timeout is swallowed and the aim fires regardless of state.
        await Task.Delay(300);
        try
        {
            await states.WhenAnyValue(s => s.CurrentState)
                .Where(s => s == MachineState.Idle)
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(5))
                .ToTask();
        }
        catch (TimeoutException)
        {
            // Sem Idle em 5s: dispara mesmo assim.
        }

        await api.Fire();
    }

    /// <summary>Executa o Homing e aguarda o estado da máquina voltar a operacional (Idle ou algum estado de erro).</summary>
    public static async Task<MachineTestOutcome> RunHomingAsync(CartesianController controller)
    {
        if (controller.Api is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        var context = controller.Context;
        try
        {
            // The task is built before Homing() so a quick state change isn't lost. Skip(1) drops
            // the state replayed on subscribe, which is often Idle already and would otherwise
            // pass before homing starts.
            var resultTask = context.States.WhenAnyValue(s => s.CurrentState)
                .Skip(1)
                .Where(s => s == MachineState.Idle || ErrorStates.Contains(s))
                .Take(1)
                .Timeout(TimeSpan.FromSeconds(60))
                .ToTask();

            api.Homing();
            var final = await resultTask;

            if (ErrorStates.Contains(final))
            {
                return MachineTestOutcome.Fail($"O homing terminou em estado de erro: {final}.");
            }

            var position = context.Position;
            return MachineTestOutcome.Pass($"Homing concluído. Posição final: X={position.X:0.##} Y={position.Y:0.##} Z={position.Z:0.##}.");
        }
        catch (TimeoutException)
        {
            return MachineTestOutcome.Fail("Tempo esgotado aguardando o homing concluir (60s).");
        }
    }

    /// <summary>Jog em X: anda o eixo 5mm, volta 5mm e confirma retorno à posição inicial.</summary>
    public static Task<MachineTestOutcome> RunJogXAsync(CartesianController controller)
        => RunJogAxisAsync(controller, "X", (api, d) => api.JogXY(d, 0f));

    /// <summary>Jog em Y: anda o eixo 5mm, volta 5mm e confirma retorno à posição inicial.</summary>
    public static Task<MachineTestOutcome> RunJogYAsync(CartesianController controller)
        => RunJogAxisAsync(controller, "Y", (api, d) => api.JogXY(0f, d));

    /// <summary>Jog em Z: anda o eixo 5mm, volta 5mm e confirma retorno à posição inicial.</summary>
    public static Task<MachineTestOutcome> RunJogZAsync(CartesianController controller)
        => RunJogAxisAsync(controller, "Z", (api, d) => api.JogZ(d));

    private static async Task<MachineTestOutcome> RunJogAxisAsync(CartesianController controller, string axisName, Action<ICartesianApi, float> jog)
    {
        if (controller.Api is not ICartesianApi api)
        {
            return MachineTestOutcome.Fail("API indisponível para este modelo de máquina.");
        }

        var context = controller.Context;
        // The start position is read before the first jog, so it must already be current when the
        // test begins.
        double startX = context.Position.X;
        double startY = context.Position.Y;
        double startZ = context.Position.Z;

        // Intervalo entre os movimentos para a posição se estabilizar; maior no WiFi (2s) que na USB (800ms).
        TimeSpan settleDelay = controller.Connection is WiFiConnection ? TimeSpan.FromMilliseconds(2000) : TimeSpan.FromMilliseconds(800);
        // Only exceptions thrown while issuing the jogs are caught here. Motion errors are
        // detected afterwards through the machine state.
        try
        {
            jog(api, JogTestDistanceMm);
            // Over WiFi the two moves take at least 4s, over USB at least 1.6s, before the
            // position is compared.
            await Task.Delay(settleDelay);
            jog(api, -JogTestDistanceMm);
            await Task.Delay(settleDelay);
        }
        catch (Exception ex)
        {
            return MachineTestOutcome.Fail($"Erro ao mover o eixo {axisName}: {ex.Message}");
        }

        // Only the state at this instant is checked. An error that cleared during the settle
        // delays goes unnoticed.
        if (ErrorStates.Contains(context.States.CurrentState))
        {
            return MachineTestOutcome.Fail($"O eixo {axisName} entrou em estado de erro ({context.States.CurrentState}) durante o movimento.");
        }

        double dx = context.Position.X - startX;
        double dy = context.Position.Y - startY;
        double dz = context.Position.Z - startZ;
        // This is the straight-line distance over all three axes, so drift on an axis that wasn't
        // jogged also counts. For example, dx = 0.3 and dy = 0.4 give 0.5, which still passes
        // because the limit is inclusive.
        double deviation = Math.Sqrt(dx * dx + dy * dy + dz * dz);

        return deviation <= JogPositionToleranceMm
            ? MachineTestOutcome.Pass($"Eixo {axisName} moveu {JogTestDistanceMm:0}mm e retornou (desvio {deviation:0.00}mm).")
            : MachineTestOutcome.Fail($"Eixo {axisName} não retornou à posição inicial (desvio {deviation:0.00}mm).");
    }

    /// <summary>
    /// Envia o comando via SendCommandAndWaitForConfirmationAsync e, se a máquina ainda estiver
    /// ocupada, espera a resposta atual expirar e tenta mais uma vez.
    /// </summary>
    private static async Task SendCommandAndWaitAsync(Interpreter interpreter, Action sendCommand, TimeSpan? timeout = null)
    {
        // An InvalidOperationException here means another command is still awaiting confirmation.
        // There is exactly one retry after 11s. If the retry throws again, the exception reaches
        // the caller, which reports "another command is awaiting confirmation". Timeouts are never
        // retried.
        try
        {
            await interpreter.SendCommandAndWaitForConfirmationAsync(sendCommand, timeout);
        }
        catch (InvalidOperationException)
        {
            // Aguarda 11s antes de uma única retentativa.
            await Task.Delay(TimeSpan.FromSeconds(11));
            await interpreter.SendCommandAndWaitForConfirmationAsync(sendCommand, timeout);
        }
    }

    /// <summary>
    /// Aguarda o primeiro valor não vazio de um sensor — evita falso "passou" pelo emit inicial
    /// (string.Empty) que ocorre ao atualizar qualquer outra propriedade do Sensors.
    /// </summary>
    private static Task<string> WaitForNonEmptySensorValueAsync(IObservable<string> source, int timeoutSeconds = 5)
        => source
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Take(1)
            .Timeout(TimeSpan.FromSeconds(timeoutSeconds))
            .ToTask();

    /// <summary>
    /// Surrounding whitespace and a trailing '%' are stripped before parsing, so " 42.5% " gives
    /// 42.5. The invariant culture with NumberStyles.Float rejects "42,5". A null input returns
    /// false.
    /// </summary>
    private static bool TryParseNumber(string? raw, out double value)
        => double.TryParse(
            raw?.Trim().TrimEnd('%'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
}

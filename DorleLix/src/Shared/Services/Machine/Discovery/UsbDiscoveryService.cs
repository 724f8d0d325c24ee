/*
 * Finds GRBL-style machines on serial ports. Search lists the non-Bluetooth ports and checks them
 * concurrently, staggered by index and limited by a semaphore; SearchTarget checks one saved port.
 * Each check tries the baud rates in order, sends "$I", reads the reply and, when it looks like
 * GRBL and a model is identified, stores a DiscoveredMachine and raises OnMachineDiscovered. Both
 * searches clear the previous results and replace _cts with one linked to the caller's token, so
 * CancelSearch stops the latest search.
 */
using Serilog;
using System.IO.Ports;
using System.Runtime.Versioning;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

public class UsbDiscoveryService : IConnections
{
    private readonly ILogger _logger = LoggerProvider.GetConnectionLogger();
    private readonly List<DiscoveredMachine> _available = new();
    /// <summary>
    /// Tried in this order, so a machine is recorded at the first rate, highest first, that gives a
    /// GRBL-like reply.
    /// </summary>
    private static readonly int[] BaudCandidates = { 2000000, 230400, 115200 };
    private CancellationTokenSource? _cts;
    private const int MaxConcurrentChecks = 4;
    /// <summary>
    /// The port at index 3 waits 210 ms before competing for one of the four slots.
    /// </summary>
    private const int ScanStaggerMs = 70;

    public ConnectionType ConnectionType => ConnectionType.Usb;
    public IEnumerable<DiscoveredMachine> AvailableMachines => _available;

    /// <inheritdoc />
    public event Action<DiscoveredMachine>? OnMachineDiscovered;

    /// <inheritdoc />
    public event Action<string>? OnScanningTarget;

    public async Task Search(CancellationToken cancellationToken = default)
    {
        _available.Clear();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _cts.Token;

        var portNames = await Task.Run(GetSearchablePortNames, ct);
        _logger.Information($"Iniciando busca USB: {portNames.Length} portas encontradas.");

        var sem = new SemaphoreSlim(MaxConcurrentChecks);
        // Select is lazy; the checks only start when Task.WhenAll enumerates them.
        var tasks = portNames.Select((port, index) => CheckPort(port, sem, ct, index));
        try
        {
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
            _logger.Warning("Busca USB cancelada.");
        }

        _logger.Information($"Busca USB finalizada. Encontradas {_available.Count} máquinas.");
    }

    public async Task SearchTarget(string address, CancellationToken cancellationToken = default)
    {
        _available.Clear();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _cts.Token;

        // The linked token source is replaced even when the address is blank and nothing is
        // probed.
        if (string.IsNullOrWhiteSpace(address))
            return;

        var savedPort = address.Trim();
        var portNames = await Task.Run(GetSearchablePortNames, ct);
        // Matched case-insensitively, so a saved "com3" finds "COM3".
        var portName = portNames.FirstOrDefault(port => string.Equals(port, savedPort, StringComparison.OrdinalIgnoreCase));

        if (portName is null)
        {
            _logger.Information("Porta USB salva {Port} não está disponível.", savedPort);
            return;
        }

        _logger.Information("Iniciando busca USB direcionada na porta {Port}.", portName);
        using var sem = new SemaphoreSlim(1);
        // Index 0 skips the stagger delay, and the one-slot semaphore never blocks.
        await CheckPort(portName, sem, ct, 0);
    }

    private async Task CheckPort(string portName, SemaphoreSlim sem, CancellationToken ct, int index)
    {
        if (index > 0) await Task.Delay(index * ScanStaggerMs, ct);

        await sem.WaitAsync(ct);
        // Raised only once a slot is held, so it reports the port actually being probed.
        OnScanningTarget?.Invoke(portName);
        try
        {
            _logger.Information("Testando porta serial " + portName);

            foreach (var baudRate in BaudCandidates)
            {
                var (opened, response) = await ProbeBaudAsync(portName, baudRate, ct);
                if (!opened)
                    return;

                if (response == null || !IsGrblResponse(response))
                {
                    _logger.Information($"Sem resposta GRBL em {portName} a {baudRate} bps");
                    continue;
                }

                var modelEnum = Common.DetectCartesianModel(response);
                if (modelEnum == MachineModel.NoIdentified)
                {
                    _logger.Warning($"Resposta GRBL em {portName} a {baudRate} bps sem modelo identificado; máquina ignorada.");
                    // A GRBL reply with no known model ends the check; the remaining rates are not
                    // tried.
                    return;
                }

                var machine = new DiscoveredMachine(
                    Common.GetDescription(modelEnum),
                    portName,
                    modelEnum,
                    ConnectionType.Usb,
                    baudRate,
                    Common.IsOutdatedFirmware(response)
                );

                // Checks run concurrently and share this list, so adds are serialized.
                lock (_available)
                    _available.Add(machine);
                _logger.Information($"Máquina USB detectada na porta {portName} ({baudRate} bps)");
                OnMachineDiscovered?.Invoke(machine);
                return;
            }
        }
        catch { }
        finally
        {
            // The try starts after WaitAsync, so only checks that acquired a slot release it; the
            // empty catch above also hides cancellation raised inside a probe.
            sem.Release();
        }
    }

    private async Task<(bool Opened, string? Response)> ProbeBaudAsync(string portName, int baudRate, CancellationToken ct)
    {
        var serial = new SerialPort(portName, baudRate)
        {
            DtrEnable = false,
            RtsEnable = false,
            ReadTimeout = 300,
            WriteTimeout = 300,
            NewLine = "\n"
        };

        try
        {
            try
            {
                await Task.Run(() =>
                {
                    serial.Open();
                    serial.DtrEnable = false;
                    serial.RtsEnable = false;
                }, ct);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not logged as an open failure or turned into (false,
                // null).
                throw;
            }
            catch (Exception ex)
            {
                _logger.Warning("Falha ao abrir porta " + portName + ": " + ex.Message);
                return (false, null);
            }

            // Gives the opened port 150 ms before its pending input is flushed.
            await Task.Delay(150, ct);

            try
            {
                // Bytes already buffered are discarded so the read below holds only the reply to
                // "$I"; a failed write leaves the read to time out and return null.
                serial.ReadExisting();
                serial.Write("$I\n");
            }
            catch { }

            var response = await ReadSerialAsync(serial, 800, ct);
            // Up to two resends, only while the reply looks like GRBL and either the model is
            // unknown or it is RalneLin without "[VER:". Each resend adds another read of up to
            // 800 ms.
            for (int retry = 0; retry < 2; retry++)
            {
                if (response == null || !IsGrblResponse(response)) break;

                var modelEarly = Common.DetectCartesianModel(response);
                if (modelEarly != MachineModel.NoIdentified &&
                    (modelEarly != MachineModel.RalneLin || response.Contains("[VER:")))
                    break;

                _logger.Information($"Resposta GRBL sem modelo identificado em {portName}; reenviando $I ({retry + 1}/2)");
                try { serial.Write("$I\n"); } catch { break; }

                var more = await ReadSerialAsync(serial, 800, ct);
                // Replies are joined with a newline so model detection sees the text from every
                // send.
                if (more != null)
                    response = response + "\n" + more;
            }

            return (true, response);
        }
        finally
        {
            // The port is closed after every probe, so each baud rate reopens it.
            serial?.Dispose();
        }
    }

    private async Task<string?> ReadSerialAsync(SerialPort serial, int timeoutMs, CancellationToken ct)
    {
        // Polls every 30 ms. The first data pushes the deadline to at least 400 ms after it
        // arrived, and the read ends once 200 ms pass with no new bytes. With 800 ms: data at 700
        // ms moves the deadline to 1100 ms, and if the last bytes come at 750 ms the read returns
        // near 950 ms.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        var buffer = new System.Text.StringBuilder();
        DateTime lastDataAt = DateTime.UtcNow;

        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                if (serial.BytesToRead > 0)
                {
                    if (buffer.Length == 0)
                    {
                        var extended = DateTime.UtcNow.AddMilliseconds(400);
                        if (extended > deadline) deadline = extended;
                    }
                    buffer.Append(serial.ReadExisting());
                    lastDataAt = DateTime.UtcNow;
                }
            }
            catch { }

            if (buffer.Length > 0 && (DateTime.UtcNow - lastDataAt).TotalMilliseconds >= 200)
                break;

            await Task.Delay(30, ct);
        }

        var result = buffer.ToString();
        // Whitespace-only input counts as no reply, which callers treat as non-GRBL.
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    private bool IsGrblResponse(string response)
    {
        // Trimming lets status reports preceded by whitespace or a newline match the StartsWith
        // checks.
        response = response.Trim();
        if (response.Contains("PING:")) return true;
        if (response.Contains("Grbl")) return true;
        if (response.Contains("[VER:")) return true;
        if (response.StartsWith("<Idle") ||
            response.StartsWith("<Alarm") ||
            response.StartsWith("<Run"))
            return true;

        return false;
    }

    /// <inheritdoc />
    public string GetTargetSummary()
    {
        // Enumerates ports synchronously on the caller's thread, applying the same Bluetooth
        // filter as the searches.
        var portNames = GetSearchablePortNames();
        return portNames.Length == 0
            ? "nenhuma porta serial detectada"
            : string.Join(", ", portNames);
    }

    /// <inheritdoc />
    public void CancelSearch() => _cts?.Cancel();

    private static string[] GetSearchablePortNames()
    {
        var serialPorts = SerialPort.GetPortNames();
        // Ports whose own name looks Bluetooth-related are excluded; the set is case-insensitive
        // so COM7 and com7 count as one.
        var bluetoothPorts = serialPorts
            .Where(IsBluetoothSerialName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (OperatingSystem.IsWindows())
            bluetoothPorts.UnionWith(GetWindowsBluetoothSerialPortNames());

        // With no Bluetooth ports, the array from SerialPort.GetPortNames is returned unchanged.
        return bluetoothPorts.Count == 0
            ? serialPorts
            : serialPorts.Where(port => !bluetoothPorts.Contains(port)).ToArray();
    }

    [SupportedOSPlatform("windows")]
    private static HashSet<string> GetWindowsBluetoothSerialPortNames()
    {
        var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // SERIALCOMM maps device names (value names) to port names (values), so a device named
            // with BthModem excludes its port even when the port name itself is plain, such as
            // COM7.
            using var registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"HARDWARE\DEVICEMAP\SERIALCOMM");

            if (registry is null)
                return ports;

            foreach (var valueName in registry.GetValueNames())
            {
                if (!IsBluetoothSerialName(valueName))
                    continue;

                // Values that are not strings are skipped.
                if (registry.GetValue(valueName) is string portName)
                    ports.Add(portName);
            }
        }
        catch
        {
            // Fallback seguro: se o Windows não expuser esse mapa, mantém a detecção serial normal.
        }

        return ports;
    }

    /// <summary>
    /// Case-insensitive substring test, used on both port names and registry device names.
    /// </summary>
    private static bool IsBluetoothSerialName(string value) =>
        value.Contains("BthModem", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("rfcomm", StringComparison.OrdinalIgnoreCase);
}

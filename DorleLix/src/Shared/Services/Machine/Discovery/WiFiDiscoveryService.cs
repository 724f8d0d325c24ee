/*
 * Finds machines on the local network over Wi-Fi. A search builds a list of target addresses,
 * remembered ones first and then hosts 1 to 254 of the local subnet, and checks up to five at a
 * time under one overall timeout. Each address is resolved, probed on TCP port 80 and confirmed
 * through /machine/info. Its model is read from the [ESP800] reply or, failing that, from the boot
 * report on the WebSocket at port 81. Found machines go into a shared list that each search clears
 * first, and each one is announced through an event raised on a pool thread; CancelSearch stops
 * the search that is running.
 */
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

public class WiFiDiscoveryService : IConnections
{
    private readonly ILogger _logger = LoggerProvider.GetConnectionLogger();
    /// <summary>
    /// The two-second client timeout caps each request made through this client, even where a
    /// longer linked token is in use.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(2)
    };

    /// <summary>
    /// Holds the results of the current search; it is cleared when a search starts and filled under
    /// a lock by the parallel checks.
    /// </summary>
    private readonly List<DiscoveredMachine> _available = [];
    /// <summary>
    /// Holds the resolved addresses already handled in this search, so a host reached by name and
    /// by IP is checked once; only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _seenIps = new();

    // Controle de concorrência (limita requisições ao mesmo tempo)
    private const int MaxConcurrentChecks = 5;
    /// <summary>
    /// Token source of the latest search, kept so CancelSearch can stop it; each new search
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Interface
    public ConnectionType ConnectionType => ConnectionType.WiFi;

    public event Action<DiscoveredMachine>? OnMachineDiscovered;
    public event Action<string>? OnScanningTarget;

    /// <summary>
    /// Returns the live list, not a copy, so it changes while a search runs.
    /// </summary>
    public IEnumerable<DiscoveredMachine> AvailableMachines => _available;

    // ==============================================================
    // === Busca principal
    // ==============================================================
    public async Task Search(CancellationToken cancellationToken = default)
    {
        // Distinct keeps the first occurrence, so remembered addresses stay ahead of the subnet
        // sweep and are not tried again at their place in it.
        var targets = GetPriorityTargets()
            .Concat(GetNetworkTargets())
            .Distinct()
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .ToList();

        // The whole sweep, up to 254 subnet hosts plus the remembered ones, shares a single
        // 120-second budget.
        await SearchTargets(targets, TimeSpan.FromSeconds(120), cancellationToken);
    }

    public Task SearchTarget(string address, CancellationToken cancellationToken = default)
    {
        // A blank address returns before SearchTargets runs, so the previous results are left
        // untouched.
        if (string.IsNullOrWhiteSpace(address))
            return Task.CompletedTask;

        // A single host gets only a 5-second budget.
        return SearchTargets([address.Trim()], TimeSpan.FromSeconds(5), cancellationToken);
    }

    private async Task SearchTargets(
        IReadOnlyCollection<string> targets,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Both collections are reset for each search, so results from an earlier search are lost
        // even if this one finds nothing.
        _available.Clear();
        _seenIps.Clear();

        // Linked so that the caller's token, CancelSearch or the timeout can each end the search.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _cts.CancelAfter(timeout);
        var token = _cts.Token;

        _logger.Information("Iniciando busca WiFi: {Count} endereços.", targets.Count);

        try
        {
            // Runs at most five checks at once. When the token fires, no new addresses start and
            // the call throws OperationCanceledException, which is caught below so the search ends
            // normally with whatever was found.
            await Parallel.ForEachAsync(
                targets,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = MaxConcurrentChecks,
                    CancellationToken = token
                },
                async (address, ct) => await CheckAddress(address, ct)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Timeout and caller cancellation both land here, and the method still returns
            // normally.
            _logger.Warning("Busca WiFi cancelada.");
        }
        catch (Exception ex)
        {
            _logger.Error("Erro durante busca WiFi: {Message}", ex.Message);
        }

        _logger.Information("Busca WiFi finalizada. Encontradas {Count} máquinas.", _available.Count);
    }

    // ==============================================================
    // === Verificação individual
    // ==============================================================
    private async Task CheckAddress(string address, CancellationToken ct)
    {
        // Raised before any network work, so the UI can show each address as it is tried,
        // including ones that fail at once.
        OnScanningTarget?.Invoke(address);

        try
        {
            // A host name resolves to its first IPv4 address; a literal IP passes through
            // unchanged.
            var resolvedAddress = await ResolveHost(address).ConfigureAwait(false);
            if (resolvedAddress is null)
                return;

            // The address is marked as seen before the probe, so an address that fails is not
            // retried later in the same search.
            if (!_seenIps.TryAdd(resolvedAddress, true))
                return;

            // The quick port probe filters out dead addresses before the slower HTTP and WebSocket
            // steps.
            if (!await TcpPortOpenAsync(resolvedAddress, 80, ct).ConfigureAwait(false))
                return;

            var url = $"http://{resolvedAddress}/machine/info";
            _logger.Debug("Testando {Url}", url);

            using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One-second cap for the info request; only its status code is used, and the body is
            // never read.
            reqCts.CancelAfter(TimeSpan.FromSeconds(1));

            var res = await _http.GetAsync(url, reqCts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return;

            var (model, firmwareInfo) = await DetectModelViaFirmwareInfo(resolvedAddress, ct).ConfigureAwait(false);

            // Fallback: WebSocket bootstrap
            if (model == MachineModel.None)
            {
                // The slower WebSocket boot-report path runs here only when [ESP800] gave no
                // model.
                model = await DetectModelViaWebSocket(resolvedAddress, ct).ConfigureAwait(false);
            }
            else if (model == MachineModel.RalneLin &&
                     await DetectModelViaWebSocket(resolvedAddress, ct).ConfigureAwait(false) == MachineModel.RalneLinMini)
            {
                // [ESP800] said RalneLin but the boot report says RalneLinMini, and the boot
                // report wins. Any other WebSocket result keeps RalneLin.
                model = MachineModel.RalneLinMini;
            }

            if (model == MachineModel.None)
            {
                _logger.Warning("Host {Address} respondeu mas o modelo não foi identificado; máquina ignorada.", resolvedAddress);
                return;
            }

            // A RalneLinMini for which Common.IsClassicLandeVoFirmware is true is dropped without
            // a log entry.
            if (model == MachineModel.RalneLinMini && Common.IsClassicLandeVoFirmware(firmwareInfo))
            {
                return;
            }

            // The outdated flag is computed from the [ESP800] reply text, which stays empty when
            // that request failed and the model came from the WebSocket.
            var machine = new DiscoveredMachine(
                Common.GetDescription(model),
                resolvedAddress,
                model,
                ConnectionType.WiFi,
                2000000,
                OutdatedFirmware: Common.IsOutdatedFirmware(firmwareInfo));

            // The lock is needed because several checks may add at once, and List is not
            // thread-safe.
            lock (_available)
                _available.Add(machine);

            _logger.Information("Máquina encontrada em {Address}", resolvedAddress);
            // Fires on the pool thread that ran this check, not on the UI thread.
            OnMachineDiscovered?.Invoke(machine);
        }
        catch (OperationCanceledException)
        {
            // timeout/cancelado
        }
        catch (HttpRequestException)
        {
            // host sem resposta
        }
        catch (Exception ex)
        {
            // Other errors are logged at debug level only; they end the check for this address
            // without affecting the rest.
            _logger.Debug("Erro em {Address}: {Message}", address, ex.Message);
        }
    }

    /// <summary>
    /// Confirma se a porta TCP no host está aceitando conexões. Probe com timeout bem
    /// curto (200 ms) para não travar o scan: num hotspot com várias máquinas, os
    /// IPs candidatos que estão "mortos" demorariam 2–3 s cada um (timeout de conexão do
    /// <c>HttpClient</c> e do <c>ClientWebSocket</c>), o que estoura o orçamento total da
    /// busca. IPs vivos respondem o SYN em milissegundos e seguem o fluxo normal de
    /// validação (<c>/machine/info</c> + bootstrap de WebSocket).
    /// </summary>
    private static async Task<bool> TcpPortOpenAsync(string host, int port, CancellationToken ct)
    {
        // Any failure reports the port as closed rather than throwing: a refusal, the 200 ms
        // cutoff, or cancellation of the whole search.
        try
        {
            using var tcp = new TcpClient();
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(TimeSpan.FromMilliseconds(200));
            await tcp.ConnectAsync(host, port, probeCts.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<string?> ResolveHost(string host)
    {
        try
        {
            // IP literals skip DNS entirely.
            if (IPAddress.TryParse(host, out _))
            {
                return host;
            }

            var entry = await Dns.GetHostEntryAsync(host);
            // Only IPv4 is accepted, so a name with only IPv6 addresses yields null and is
            // skipped.
            return entry.AddressList
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch
        {
            // A DNS failure counts as an unreachable host.
            return null;
        }
    }

    // ==============================================================
    // === Geração de alvos
    // ==============================================================
    private IEnumerable<string> GetPriorityTargets()
    {
        // This fixed address is always yielded first, ahead of any saved settings.
        yield return "10.3.3.1";

        // Next comes the last-connected address, then the recently found ones; Search removes
        // duplicates among them.
        if (!string.IsNullOrWhiteSpace(Globals.UserSettings.ConnectionSettings.UltimoConectadoWiFi))
            yield return Globals.UserSettings.ConnectionSettings.UltimoConectadoWiFi;

        foreach (var ip in Globals.UserSettings.ConnectionSettings.UltimosEncontradosWiFi)
            yield return ip;
    }

    private IEnumerable<string> GetNetworkTargets()
    {
        // Without a base network, only the priority targets are searched.
        var baseNetwork = NetworkUtils.GetBaseNetwork();
        if (baseNetwork is null) yield break;

        // Keeps the first three octets, so the sweep treats the network as a /24 whatever its
        // mask: base a.b.c.0 gives a.b.c.1 through a.b.c.254.
        var prefix = string.Join('.', baseNetwork.ToString().Split('.').Take(3));
        for (var i = 1; i < 255; i++)
            yield return $"{prefix}.{i}";
    }

    /// <summary>
    /// Detecção primária: a resposta ao comando <c>[ESP800]</c> traz as informações do
    /// firmware, das quais o modelo é extraído, sem precisar de bootstrap WebSocket.
    /// </summary>
    private async Task<(MachineModel Model, string FirmwareInfo)> DetectModelViaFirmwareInfo(string address, CancellationToken ct)
    {
        try
        {
            using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The two-second cap covers both the request and reading the body.
            reqCts.CancelAfter(TimeSpan.FromSeconds(2));

            var url = $"http://{address}/command?commandText={Uri.EscapeDataString("[ESP800]")}";
            var res = await _http.GetAsync(url, reqCts.Token).ConfigureAwait(false);
            // A non-success status is treated like a failure: no model, so the caller falls back
            // to the WebSocket.
            if (!res.IsSuccessStatusCode)
                return (MachineModel.None, string.Empty);

            var content = await res.Content.ReadAsStringAsync(reqCts.Token).ConfigureAwait(false);
            // The raw reply body is returned as the firmware info used later for the outdated and
            // classic-firmware checks.
            return (Common.DetectCartesianModel(content), content);
        }
        catch
        {
            // Firmware mais antigo ou outra máquina: fallback para WebSocket bootstrap.
            return (MachineModel.None, string.Empty);
        }
    }

    /// <summary>
    /// Fallback de detecção do modelo.
    ///
    /// A distinção entre os modelos aparece no bootstrap de boot, emitido pelo serviço
    /// WebSocket (porta 81). Por isso abrimos o WebSocket e mandamos <c>$I</c> periodicamente
    /// pelo canal de comando, lendo o que chega até o boot report aparecer.
    /// Janela total limitada (~5 s) para não travar a varredura dos outros IPs.
    /// </summary>
    private async Task<MachineModel> DetectModelViaWebSocket(string address, CancellationToken ct)
    {
        try
        {
            using var ws = new ClientWebSocket();
            using var wsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Six-second hard stop around the connect, the pause and the five-second read loop
            // below.
            wsCts.CancelAfter(TimeSpan.FromSeconds(6));

            await ws.ConnectAsync(new Uri($"ws://{address}:81/"), wsCts.Token);
            await Task.Delay(150, wsCts.Token);

            var cmdUrl = $"http://{address}/command?commandText={Uri.EscapeDataString("$I")}";

            var buffer = new byte[1024];
            var sb = new StringBuilder();
            // The loop ends after five seconds, or sooner once the boot report is complete.
            var deadline = DateTime.UtcNow.AddMilliseconds(5000);
            // MinValue makes the first pass send the command at once.
            var nextSend = DateTime.MinValue;
            // A pending receive is kept across passes because a ClientWebSocket allows only one
            // outstanding ReceiveAsync at a time, so starting a new receive each pass would fail.
            Task<WebSocketReceiveResult>? receive = null;

            while (DateTime.UtcNow < deadline && ws.State == WebSocketState.Open)
            {
                if (DateTime.UtcNow >= nextSend)
                {
                    // The HTTP reply is ignored and the answer is read from the WebSocket. The
                    // command is resent every second, so about five times within the window.
                    _ = _http.GetAsync(cmdUrl, wsCts.Token);
                    nextSend = DateTime.UtcNow.AddMilliseconds(1000);
                }

                try
                {
                    receive ??= ws.ReceiveAsync(new ArraySegment<byte>(buffer), wsCts.Token);
                    // Waits at most 200 ms so the loop can come back to resend the command while
                    // the receive stays pending.
                    var completed = await Task.WhenAny(receive, Task.Delay(200, wsCts.Token));
                    if (completed != receive) continue;

                    var result = await receive;
                    // Cleared so the next pass starts a fresh receive.
                    receive = null;
                    if (result.Count > 0)
                        sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));

                    var content = sb.ToString();
                    var bootIdx = content.IndexOf("Using machine:", StringComparison.Ordinal);
                    // Stops once the text has "Using machine:" followed somewhere later by ']';
                    // text that so far ends in "Using machine:Foo" keeps reading until the bracket
                    // arrives.
                    if (bootIdx >= 0 && content.IndexOf(']', bootIdx) >= 0) break;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation or any receive error ends the loop, and the text gathered so
                    // far is still parsed below.
                    break;
                }
                catch
                {
                    break;
                }
            }

            try
            {
                // Uses no token, so the close is attempted even after wsCts has fired.
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch
            {
                // best-effort close during discovery cleanup
            }

            // The text is parsed whether or not the boot report arrived in full; Common judges
            // partial or empty text.
            return Common.DetectCartesianModel(sb.ToString());
        }
        catch
        {
            // Connect failures and any other errors mean no model, so the host is skipped.
            return MachineModel.None;
        }
    }

    // ==============================================================
    // === Utilidades
    // ==============================================================
    public string GetTargetSummary()
    {
        // Describes the range the sweep covers, computed the same way as in GetNetworkTargets;
        // base a.b.c.0 gives "a.b.c.1-254".
        var baseNetwork = NetworkUtils.GetBaseNetwork();
        return baseNetwork is null
            ? "hosts conhecidos (.local)"
            : $"{string.Join('.', baseNetwork.ToString().Split('.').Take(3))}.1-254";
    }

    /// <summary>
    /// Cancels only the latest search and does nothing if no search has run yet.
    /// </summary>
    public void CancelSearch() => _cts?.Cancel();
}

/*
 * Talks to the machine over the network. Incoming text arrives on a WebSocket on port 81 and is
 * published on MessageReceived and TelemetryReceived. Commands go out as HTTP GET requests to
 * /command; the response bodies are normalized and published on MessageReceived and
 * CommandResponseReceived. Connect starts a receiver, a sender that drains the SendCommand queue,
 * and a poller that sends "?" directly every 200 ms while no transfer is flagged. Uploads
 * (multipart POST to /upload) and SD downloads (GET under /SD/) use a second HttpClient with a
 * 40-minute timeout, and one semaphore makes them and the queued commands take turns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services.Machine.Connection;

public class WiFiConnection : IConnection, IDisposable
{
    private readonly string _address;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _receiverTask;
    private Task? _senderTask;
    private Task? _pollingTask;
    /// <summary>
    /// Non-null only while UploadFile runs, from before it waits for the semaphore until it
    /// finishes; IsUploadInProgress reads it to pause the sender and the poller.
    /// </summary>
    private CancellationTokenSource? _uploadCts; 
    /// <summary>
    /// Set while a connect is in progress, so a second Connect call returns at once.
    /// </summary>
    private bool _isConnecting;
    private volatile bool _isDownloadingFile;
    private volatile bool _isReadingSdList;

    private const int PollingIntervalMs = 200;
    private const int ConnectTimeoutMs = 5000;
    private const int CloseTimeoutMs = 1000;

    // Fila de envio lock-free (sem cap, async reader).
    private readonly Channel<string> _sendQueue =
        System.Threading.Channels.Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false
        });

    // *** PROPRIEDADES PARA O MODE SERVICE ***
    public IObservable<string> MessageReceived => _messageSubject.AsObservable();
    public IObservable<string> TelemetryReceived => _telemetrySubject.AsObservable();
    public IObservable<string> CommandResponseReceived => _commandResponseSubject.AsObservable();

    public bool IsConnected { get; private set; }
    /// <summary>
    /// The receiver ending does not clear IsConnected, so this property shows whether the socket is
    /// still open.
    /// </summary>
    public bool IsSocketOpen => _ws?.State == WebSocketState.Open;
    public bool IsUploadInProgress => _uploadCts != null;
    public bool IsDownloadInProgress => _isDownloadingFile;
    public bool IsSdListInProgress => _isReadingSdList;

    private readonly Subject<string> _messageSubject = new();
    private readonly Subject<string> _telemetrySubject = new();
    private readonly Subject<string> _commandResponseSubject = new();
    /// <summary>
    /// The short timeout covers commands and polling; the 40-minute client covers whole file
    /// transfers.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly HttpClient _fileTransferHttp = new() { Timeout = TimeSpan.FromMinutes(40) };
    /// <summary>
    /// Lets one HTTP request run at a time across commands, polling, uploads and downloads; only
    /// the Ctrl+X path skips it.
    /// </summary>
    private readonly SemaphoreSlim _httpRequestLock = new(1, 1);

    public WiFiConnection(string address)
    {
        _address = address;
    }

    /// <summary>
    /// The method is async void, so the caller resumes at the first await and IsConnected becomes
    /// true only later; every exception is caught inside.
    /// </summary>
    public async void Connect()
    {
        if (IsConnected || _isConnecting) return;
        _isConnecting = true;
        _cts = new CancellationTokenSource();
        _ws = new ClientWebSocket();
        // Local copies let the completion code tell whether Disconnect or a newer Connect replaced
        // the fields during the await.
        var cts = _cts;
        var ws = _ws;

        try
        {

            // The linked token ends the attempt after 5 s, or earlier if Disconnect cancels _cts.
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                connectTimeout.CancelAfter(ConnectTimeoutMs);
                await ws.ConnectAsync(new Uri("ws://" + _address + ":81/"), connectTimeout.Token);
            }
            IsConnected = true;

            _receiverTask = Task.Run(() => ReceiverLoop(ws, cts.Token));
            _senderTask = Task.Run(() => SenderLoop(cts.Token));
            _pollingTask = Task.Run(() => PollingLoop(cts.Token));

            SendUnlockSequence();
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_ws, ws)) IsConnected = false;
        }
        catch (Exception)
        {
            if (ReferenceEquals(_ws, ws)) IsConnected = false;
        }
        finally
        {
            // A failed attempt disposes only the socket and token it created, and only if no newer
            // attempt replaced them.
            if (!IsConnected && ReferenceEquals(_ws, ws))
            {
                try { cts.Cancel(); } catch { }
                try { ws.Dispose(); } catch { }
                _ws = null;
                _cts = null;
            }

            // _isConnecting is left alone when a newer attempt owns _ws, so that attempt's guard
            // still holds.
            if (ReferenceEquals(_ws, ws) || _ws == null) _isConnecting = false;
        }
    }

    private void SendUnlockSequence()
    {
        Task.Delay(300).ContinueWith(_ => SendCommand("$X"));
    }

    /// <summary>
    /// This also cancels a connect still in progress. The fields are nulled at once while the close
    /// runs in the background without being awaited.
    /// </summary>
    public void Disconnect()
    {
        if (!IsConnected && !_isConnecting) return;

        IsConnected = false;
        _isConnecting = false;

        CloseThenDispose(_ws, _cts);
        _ws = null;
        _cts = null;
    }

    /// <summary>
    /// The close frame gets at most 1 s; the cancel and dispose in finally run in every case, which
    /// ends the receiver loop.
    /// </summary>
    private static async void CloseThenDispose(ClientWebSocket? ws, CancellationTokenSource? cts)
    {
        try
        {
            if (ws?.State == WebSocketState.Open)
            {
                using var closeTimeout = new CancellationTokenSource(CloseTimeoutMs);
                await ws.CloseOutputAsync(
                    WebSocketCloseStatus.NormalClosure,
                    null,
                    closeTimeout.Token);
            }
        }
        catch { }
        finally
        {
            try { cts?.Cancel(); } catch { }
            try { ws?.Dispose(); } catch { }
        }
    }

    public Task DisconnectAsync()
    {
        Disconnect();
        return System.Threading.Tasks.Task.CompletedTask;
    }
    public void SendCommand(string command)
    {
        if (!IsConnected) return;

        if (command == "\u0018") // Ctrl+X: abort rapido, ignora fila.
        {
            // Ctrl+X skips the queue and the semaphore, so it is sent even while an upload holds
            // the lock; the task is not awaited.
            SendHttpCommandAsync(command, _cts?.Token ?? CancellationToken.None, false);
            return;
        }

        _sendQueue.Writer.TryWrite(command);
    }

    public void CancelPendingCommands()
    {
        // Cancelling the upload token aborts both the semaphore wait and the POST in UploadFile.
        try { _uploadCts?.Cancel(); } catch { }
        while (_sendQueue.Reader.TryRead(out _))
        {
        }
    }

    public void BeginFileDownload() => _isDownloadingFile = true;

    public void EndFileDownload() => _isDownloadingFile = false;

    public void BeginSdListRead() => _isReadingSdList = true;

    public void EndSdListRead() => _isReadingSdList = false;

    /// <summary>
    /// Sends a "path" field of "/" and the file part named "/" plus the bare file name; a
    /// non-success status throws after the body is read.
    /// </summary>
    public async Task UploadFile(string fileName, string content, IProgress<int>? progress)
    {
        if (!IsConnected)
            throw new InvalidOperationException("WiFi não está conectado.");

        var safeFileName = System.IO.Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeFileName))
            throw new ArgumentException("Nome do arquivo inválido.", nameof(fileName));

        var data = Encoding.UTF8.GetBytes(content ?? string.Empty);
        progress?.Report(0);
        using var multipart = new MultipartFormDataContent
        {
            new StringContent(string.Empty)
            {
                Headers = { ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "path", FileName = "/" } }
            },
            new UploadProgressByteArrayContent(data, progress)
            {
                Headers = { ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "file", FileName = "/" + safeFileName } }
            }
        };

        var url = $"http://{_address}/upload";
        using var uploadCts = new CancellationTokenSource();
        try
        {
            // Set before waiting for the semaphore, so the sender and poller stop competing while
            // the upload waits its turn.
            _uploadCts = uploadCts;
            await _httpRequestLock.WaitAsync(uploadCts.Token);
            try
            {
                using var response = await _fileTransferHttp.PostAsync(url, multipart, uploadCts.Token);
                await response.Content.ReadAsStringAsync();
                response.EnsureSuccessStatusCode();
                progress?.Report(100);
            }
            finally { _httpRequestLock.Release(); }
        }
        finally
        {
            // Only this upload's own token is cleared, in case another upload has replaced it.
            if (ReferenceEquals(_uploadCts, uploadCts)) _uploadCts = null;
        }
    }

    private async Task ReceiverLoop(ClientWebSocket ws, CancellationToken token)
    {
        // Each ReceiveAsync result is published on its own and EndOfMessage is not checked, so a
        // message longer than 2048 bytes arrives in pieces.
        var buffer = new byte[2048];
        try
        {
            while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                var data = System.Text.Encoding.UTF8.GetString(buffer, 0, result.Count);
                DebugLog.WriteLine($"[RECV WS] {data}");
                _messageSubject.OnNext(data);
                _telemetrySubject.OnNext(data);
            }
        }
        catch (OperationCanceledException)
        {
            // desligou normalmente
        }
        catch (Exception) when (!IsConnected)
        {
            // _ws descartado durante ReceiveAsync; nao e erro real
        }
        catch (Exception)
        {
            // socket down sem aviso
        }
    }

    private async Task PollingLoop(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && IsConnected)
            {
                await System.Threading.Tasks.Task.Delay(PollingIntervalMs, token);

                // so poll se nao tiver transfer em andamento
                if (!IsUploadInProgress && !IsDownloadInProgress && !IsSdListInProgress)
                {
                    // Polls are awaited directly instead of queued, so they take turns through the
                    // semaphore and never overlap one another.
                    await SendHttpCommandAsync("?", token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal no Disconnect
        }
        catch (Exception)
        {
        }
    }

    private async Task SenderLoop(CancellationToken token)
    {
        try
        {
            while (await _sendQueue.Reader.WaitToReadAsync(token))
            {
                while (_sendQueue.Reader.TryRead(out var cmd))
                {
                    // Respeita upload HTTP em andamento.
                    while (IsUploadInProgress && !token.IsCancellationRequested)
                        await Task.Delay(20, token);

                    // Each command is awaited before the next one is read, so commands are sent in
                    // queue order.
                    await SendHttpCommandAsync(cmd, token);
                }
            }
        }
        catch (Exception)
        {
            // conexao WiFi caiu; tolerado
        }
    }

    private async Task SendHttpCommandAsync(string command, CancellationToken token, bool waitForTurn = true)
    {
        try
        {
            // The wait sits outside the inner try, so a cancelled wait never releases a slot it
            // did not take.
            if (waitForTurn)
                await _httpRequestLock.WaitAsync(token);

            try
            {
                // Example: "G0 X1" becomes "G0%20X1" and "$H" becomes "%24H".
                var encoded = Uri.EscapeDataString(command);
                var url = $"http://{_address}/command?commandText={encoded}";
                DebugLog.WriteLine($"[SEND HTTP] {command}");
                using var response = await _http.GetAsync(url, token);
                var body = await response.Content.ReadAsStringAsync();
                if (!IsDownloadInProgress)
                    DebugLog.WriteLine($"[RECV HTTP] {body}");

                // For the three SD prefixes, a 2xx reply gets an "ok" appended if the body is not
                // already just "ok".
                var synthesizeOk = IsSdCommand(command) && response.IsSuccessStatusCode;
                var normalizedBody = NormalizeCommandResponse(body, synthesizeOk);
                // An empty body is not published.
                if (!string.IsNullOrWhiteSpace(normalizedBody))
                {
                    _messageSubject.OnNext(normalizedBody);
                    _commandResponseSubject.OnNext(normalizedBody);
                }
            }
            finally
            {
                if (waitForTurn)
                    _httpRequestLock.Release();
            }
        }
        catch (TaskCanceledException)
        {
            // timeout no ping HTTP do polling; tolerado
        }
        catch (Exception)
        {
            // WiFi out; tolerado
        }
    }

    public async Task<string> DownloadSdFile(string fileName, IProgress<int>? progress)
    {
        // The connection token is used, so Disconnect aborts the download.
        if (!IsConnected || _cts == null) throw new InvalidOperationException("WiFi não está conectado.");
        var encodedPath = EncodeSdFilePath(fileName);
        var url = $"http://{_address}/SD/{encodedPath}";
        var token = _cts.Token;
        progress?.Report(0);
        await _httpRequestLock.WaitAsync(token);
        try
        {
            // ResponseHeadersRead lets the body be read in chunks for progress reports.
            using var response = await _fileTransferHttp.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                token);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length, totalBytes stays 0 and only the 0 and 100 reports are
            // made.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            long receivedBytes = 0;
            int lastReportedProgress = 0;
            var buffer = new byte[16 * 1024];
            await using var responseStream = await response.Content.ReadAsStreamAsync(token);
            using (var fileContent = totalBytes > 0 && totalBytes <= int.MaxValue
                ? new MemoryStream((int)totalBytes)
                : new MemoryStream())
            {
                int bytesRead;
                while ((bytesRead = await responseStream.ReadAsync(buffer, token)) > 0)
                {
                    await fileContent.WriteAsync(buffer.AsMemory(0, bytesRead), token);
                    receivedBytes += bytesRead;

                    // 99% marca a conclusão do transporte; o 100% confirma
                    // a leitura final do conteúdo.
                    if (totalBytes > 0)
                    {
                        // Example: 50,000 of 200,000 bytes gives 25; the value is capped at 99 and
                        // reported only when it rises.
                        var percent = (int)Math.Min(99, receivedBytes * 100 / totalBytes);
                        if (percent > lastReportedProgress)
                        {
                            lastReportedProgress = percent;
                            progress?.Report(percent);
                        }
                    }
                }

                fileContent.Position = 0;
                // A byte order mark, if present, overrides the UTF-8 default.
                using var reader = new StreamReader(fileContent, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var content = await reader.ReadToEndAsync(token);
                progress?.Report(100);
                return content;
            }
        }
        finally
        {
            _httpRequestLock.Release();
        }
    }

    /// <summary>
    /// Example: "\\logs\\run 1.nc" becomes "logs/run%201.nc"; "/" or any "." or ".." segment is
    /// rejected.
    /// </summary>
    private static string EncodeSdFilePath(string fileName)
    {
        var parts = fileName
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length == 0 || parts.Any(part => part == "." || part == ".."))
            throw new ArgumentException("Nome do arquivo inválido.", nameof(fileName));

        return string.Join("/", parts.Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Examples: ("ok", false) gives "ok\n"; ("[data]", true) gives "[data]\nok\n"; ("OK\n", true)
    /// is unchanged; ("", true) gives "ok\n"; ("", false) stays empty.
    /// </summary>
    internal static string NormalizeCommandResponse(string? body, bool succeeded)
    {
        var normalized = body ?? string.Empty;
        if (normalized.Length > 0 && !normalized.EndsWith('\n'))
            normalized += "\n";

        if (succeeded && !normalized.Trim().Equals("ok", StringComparison.OrdinalIgnoreCase))
            normalized += "ok\n";

        return normalized;
    }

    private static bool IsSdCommand(string command)
    {
        // Prefixes are matched without regard to case.
        return command.StartsWith("[ESP210]", StringComparison.OrdinalIgnoreCase)
            || command.StartsWith("[ESP215]", StringComparison.OrdinalIgnoreCase)
            || command.StartsWith("[ESP221]", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        // The HttpClients and the semaphore are disposed as well, so the instance cannot connect
        // again afterward.
        Disconnect();
        _ws?.Dispose();
        _cts?.Dispose();
        _http.Dispose();
        _fileTransferHttp.Dispose();
        _httpRequestLock.Dispose();
        _messageSubject?.Dispose();
        _telemetrySubject?.Dispose();
        _commandResponseSubject?.Dispose();
    }
}

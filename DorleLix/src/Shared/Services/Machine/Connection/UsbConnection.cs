/*
 * Wraps a serial port as a machine connection. Connect opens the port and starts three loops that
 * share one cancellation source: a receiver that publishes incoming text through MessageReceived,
 * a sender that writes commands queued by SendCommand, and a poller that queues "?" every 200 ms
 * while no upload, download or SD listing is flagged. UploadFile sets _rawTransferActive so the
 * receiver and sender leave the port to an XMODEM transfer, while UploadFileStreaming just queues
 * the content line by line. Disconnect cancels the token and closes the port, which ends all three
 * loops.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using System;
using System.Threading;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services.Machine.Connection;

public class UsbConnection : IConnection, IDisposable
{
    private readonly string _portName;
    private SerialPort? _serial;
    private CancellationTokenSource? _cts;
    private Task? _receiverTask;
    private Task? _senderTask;
    private Task? _pollingTask;
    private readonly int _baudRate;
    private const int PollingIntervalMs = 200;
    private const int SerialReadBufferSize = 256 * 1024;
    /// <summary>
    /// Pause after raising _rawTransferActive, longer than the 20 ms waits in the receiver and
    /// sender, so both loops have seen the flag before the port is used for XMODEM.
    /// </summary>
    private const int XmodemTasksPauseDelayMs = 100;
    private const int XmodemReadTimeoutMs = 1000;
    private const int XmodemFastResumeDelayMs = 200;
    private const int XmodemSafeResumeDelayMs = 1600;

    // Fila de envio sem bloqueio (thread pool).
    private readonly Channel<string> _sendQueue =
        System.Threading.Channels.Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false
        });

    // ===== Estado de protecao =====
    private volatile bool _rawTransferActive;
    /// <summary>
    /// Set only while UploadFileStreaming runs; together with _rawTransferActive it forms
    /// IsUploadInProgress, which stops polling.
    /// </summary>
    private volatile bool _streamingUploadActive;
    private volatile bool _isDownloadingFile;
    private volatile bool _isReadingSdList;
    /// <summary>
    /// Cancel requests set by CancelPendingCommands. Each upload clears its own flag when it
    /// starts, so a cancel issued before an upload begins does not abort it.
    /// </summary>
    private volatile bool _cancelStreamingUpload;
    private volatile bool _cancelXmodemUpload;
    /// <summary>
    /// The transfer object of the attempt now running inside UploadFile, kept so
    /// CancelPendingCommands can cancel it; null outside an attempt.
    /// </summary>
    private UsbXModemFileTransfer? _activeXmodemTransfer;

    /// <summary>
    /// Example: a completed transfer at 2,000,000 baud gives 200 ms; a failed transfer, or any
    /// transfer below 2,000,000 baud, gives 1600 ms.
    /// </summary>
    private int GetXmodemResumeDelayMs(bool transferCompleted)
    {
        if (transferCompleted && _baudRate >= 2_000_000)
        {
            // Em 2M, uma pausa curta depois do EOT final basta.
            return XmodemFastResumeDelayMs;
        }

        return XmodemSafeResumeDelayMs;
    }

    /// <summary>
    /// Each message is one chunk as ReadExisting returned it, so it can hold part of a line or
    /// several lines.
    /// </summary>
    public IObservable<string> MessageReceived => _messageSubject.AsObservable();
    private readonly Subject<string> _messageSubject = new();

    public bool IsConnected { get; private set; }
    public bool IsUploadInProgress => _rawTransferActive || _streamingUploadActive;
    public bool IsDownloadInProgress => _isDownloadingFile;
    public bool IsSdListInProgress => _isReadingSdList;

    /// <summary>
    /// The default baud rate also selects the short resume delay in GetXmodemResumeDelayMs.
    /// </summary>
    public UsbConnection(string portName, int baudRate = 2000000)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    public void Connect()
    {
        // A second call while connected does nothing, so the loops are never started twice.
        if (IsConnected) return;

        _cts = new CancellationTokenSource();
        _serial = CreateSerialPort(500);

        try
        {
            _serial.Open();
            // Input that arrives during this 500 ms wait is dropped by the discard that follows
            // and is never published.
            System.Threading.Thread.Sleep(500);
            _serial.DiscardInBuffer();
            _serial.DiscardOutBuffer();
        }
        catch (Exception)
        {
            // On any open failure the method returns with IsConnected false and no loops started;
            // _cts and _serial keep the new objects.
            return;
        }

        IsConnected = true;

        // The loops start only after IsConnected is set, because the polling loop exits as soon as
        // it sees IsConnected false.
        _receiverTask = Task.Run(() => ReceiverLoop(_cts.Token));
        _senderTask = Task.Run(() => SenderLoop(_cts.Token));
        _pollingTask = Task.Run(() => PollingLoop(_cts.Token));

        SendUnlockSequence();
    }

    private void SendUnlockSequence()
    {
        // "$X" is queued 800 ms later through SendCommand, so it is dropped if the connection has
        // closed by then.
        Task.Delay(800).ContinueWith(_ => SendCommand("$X"));
    }

    private SerialPort CreateSerialPort(int readTimeout)
    {
        return new SerialPort(_portName, _baudRate)
        {
            Encoding = Encoding.ASCII,
            ReadTimeout = readTimeout,
            WriteTimeout = 500,
            ReadBufferSize = SerialReadBufferSize,
            DtrEnable = false,
            RtsEnable = false,
            NewLine = "\n"
        };
    }
    /// <summary>
    /// IsConnected is cleared first so SendCommand stops queuing and the poller exits; cancelling
    /// ends the loops' waits, and closing the port ends the receiver's IsOpen check. The port is
    /// disposed only in Dispose.
    /// </summary>
    public void Disconnect()
    {
        if (!IsConnected) return;
        IsConnected = false;

        try { _cts?.Cancel(); } catch { }
        try { _serial?.Close(); } catch { }
    }

    public Task DisconnectAsync()
    {
        Disconnect();
        return Task.CompletedTask;
    }
    public void SendCommand(string command)
    {
        if (!IsConnected) return;
        // The queue is unbounded, so the write does not wait for the sender.
        _sendQueue.Writer.TryWrite(command);
    }

    public void CancelPendingCommands()
    {
        _cancelStreamingUpload = true;
        _cancelXmodemUpload = true;
        // The queue is emptied as well, but a command the sender has already taken out is still
        // written.
        _activeXmodemTransfer?.Cancel();
        ClearSendQueue();
    }

    public void BeginFileDownload() => _isDownloadingFile = true;

    public void EndFileDownload() => _isDownloadingFile = false;

    public void BeginSdListRead() => _isReadingSdList = true;

    public void EndSdListRead() => _isReadingSdList = false;

    /// <summary>
    /// Throws UploadFailedException for every outcome other than Completed, including a user
    /// cancel, and reports 100 only on success.
    /// </summary>
    public async Task UploadFile(string fileName, string content, IProgress<int>? progress)
    {
        if (!IsConnected || _serial == null || !_serial.IsOpen)
            throw new InvalidOperationException("USB não está conectado.");

        // Example: "jobs/part.nc" becomes "part.nc"; "jobs/" becomes empty and is rejected.
        var safeFileName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeFileName))
            throw new ArgumentException("Nome do arquivo inválido.", nameof(fileName));

        var data = Encoding.UTF8.GetBytes(content ?? string.Empty);
        // The port is captured so the check after the pause can tell if a reconnect replaced
        // _serial.
        var transferSerial = _serial;
        var previousReadTimeout = transferSerial.ReadTimeout;
        bool transferCompleted = false;

        _cancelXmodemUpload = false;
        // The flag is raised before the queue is cleared, so the sender holds back any command
        // added from now on.
        _rawTransferActive = true;
        progress?.Report(0);
        ClearSendQueue();

        try
        {
            await Task.Delay(XmodemTasksPauseDelayMs);

            if (!IsConnected || !transferSerial.IsOpen || !ReferenceEquals(_serial, transferSerial))
                throw new IOException("A conexão USB foi encerrada antes da transferência.");

            // Timeouts curtos mantêm o abort rápido.
            transferSerial.ReadTimeout = XmodemReadTimeoutMs;
            // Each attempt clears both port buffers and uses a new transfer object; the delay
            // delegate waits 1600 ms, and the per-attempt callback does nothing. The outcome and
            // attempt count feed the error message.
            var (outcome, attempts) = await XModemRetry.RunAsync(
                async number =>
                {
                    if (_cancelXmodemUpload) return XModemOutcome.CancelledByUser;

                    transferSerial.DiscardInBuffer();
                    transferSerial.DiscardOutBuffer();

                    var transfer = new UsbXModemFileTransfer(transferSerial);
                    _activeXmodemTransfer = transfer;
                    // Send blocks, so it runs on the thread pool and the caller's await is not
                    // blocked.
                    return await Task.Run(() => transfer.Send(safeFileName, data, progress));
                },
                () => Task.Delay(XmodemSafeResumeDelayMs),
                (number, why) => { });

            if (outcome != XModemOutcome.Completed)
                throw new UploadFailedException(XModemMessages.Failure(outcome, attempts, data.Length));

            transferCompleted = true;
        }
        finally
        {
            // The delay and discard run before _rawTransferActive is cleared, so late protocol
            // bytes are removed before the receiver starts publishing again.
            _activeXmodemTransfer = null;
            try { transferSerial.ReadTimeout = previousReadTimeout; } catch (Exception) { }
            try
            {
                if (transferSerial.IsOpen)
                {
                    // NAK/CANCEL+abort podem deixar alguns bytes tardios.
                    await Task.Delay(GetXmodemResumeDelayMs(transferCompleted));
                    transferSerial.DiscardInBuffer();
                }
            }
            catch (Exception) { }
            _rawTransferActive = false;
            if (transferCompleted)
                progress?.Report(100);
        }
    }

    public async Task UploadFileStreaming(string fileName, string content, IProgress<int>? progress)
    {
        if (!IsConnected || _serial == null || !_serial.IsOpen)
            throw new InvalidOperationException("USB nao esta conectado.");

        _cancelStreamingUpload = false;
        _streamingUploadActive = true;
        progress?.Report(0);

        ClearSendQueue();

        try
        {
            // Example: "G0 X1\r\n\r\n  G1 Y2 \n" gives ["G0 X1", "G1 Y2"]; blank lines are removed
            // and each line is trimmed.
            var lines = (content ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (lines.Length == 0)
            {
                progress?.Report(100);
                return;
            }

            for (int i = 0; i < lines.Length; i++)
            {
                // A cancel reports 0 and returns without an exception, unlike UploadFile.
                if (_cancelStreamingUpload)
                {
                    progress?.Report(0);
                    return;
                }

                // SendCommand only queues, so 100% means every line is queued, not written; lines
                // are dropped if the connection closes midway.
                SendCommand(lines[i]);
                // Example with 3 lines: integer division gives 33, 66, then 100.
                progress?.Report((i + 1) * 100 / lines.Length);
                await Task.Delay(2);
            }
        }
        finally
        {
            _streamingUploadActive = false;
        }
    }

    private void ClearSendQueue()
    {
        while (_sendQueue.Reader.TryRead(out _))
        {
        }
    }

    private async Task ReceiverLoop(CancellationToken token)
    {
        if (_serial == null) return;

        try
        {
            while (!token.IsCancellationRequested && _serial.IsOpen)
            {
                try
                {
                    // While XMODEM owns the port, the receiver does not read, so every byte goes
                    // to the transfer.
                    if (_rawTransferActive)
                    {
                        await Task.Delay(20, token);
                        continue;
                    }

                    // A failed size query (the device is gone) reads as -1 on Linux rather than throwing.
                    var available = _serial.BytesToRead;
                    if (available < 0)
                        throw new IOException("USB port read failed.");
                    if (available > 0)
                    {
                        var data = _serial.ReadExisting();
                        // Chunks that are only whitespace are dropped.
                        if (!string.IsNullOrWhiteSpace(data))
                        {
                            if (!IsDownloadInProgress)
                                DebugLog.WriteLine($"[RECV USB] {data.Trim()}");
                            _messageSubject.OnNext(data);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // An I/O or access error means the port is gone, so the connection is torn
                    // down unless cancellation already started it.
                    if (!token.IsCancellationRequested) Disconnect();
                    return;
                }
                catch
                {
                }

                // During a download the port is checked every 1 ms instead of every 20 ms.
                await Task.Delay(IsDownloadInProgress ? 1 : 20, token);
            }

            // The port closed without a cancel, so the connection state is cleared too.
            if (!token.IsCancellationRequested) Disconnect();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception) when ((_cts?.IsCancellationRequested ?? false) || !IsConnected)
        {
        }
        catch (Exception)
        {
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
                    // Queued through SendCommand, so the sender writes it without a newline.
                    SendCommand("?");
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
        if (_serial == null) return;

        try
        {
            while (await _sendQueue.Reader.WaitToReadAsync(token))
            {
                // Drenar o lote atual respeitando pausa de transfer (XModem).
                while (_sendQueue.Reader.TryRead(out var cmd))
                {
                    // The command already taken is held until the raw transfer ends, so it goes
                    // out after the upload and not during it.
                    while (_rawTransferActive && !token.IsCancellationRequested)
                        await Task.Delay(20, token);

                    // Returning here ends the sender for good; only a new Connect starts another
                    // one.
                    if (!IsConnected || !_serial.IsOpen) return;

                    // Comandos de tempo real ('?', '~', '!', Ctrl+X) vao sem '\n'.
                    var trimmed = cmd.Trim();
                    // Example: " ? " is sent as "?"; "G0 X1" is sent as "G0 X1\n".
                    var toSend = trimmed == "?" || trimmed == "~" || trimmed == "!" || trimmed == "\u0018"
                        ? trimmed
                        : trimmed + "\n";
                    try
                    {
                        // A failed write, such as a 500 ms write timeout, is ignored and that
                        // command is lost.
                        _serial.Write(toSend);
                        DebugLog.WriteLine($"[SEND USB] {toSend.Replace("\n", "\\n")}");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal durante desconexao
        }
        catch (Exception) when ((_cts?.IsCancellationRequested ?? false) || !IsConnected)
        {
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        // Disconnect runs first so the loops stop before the port and the subject are disposed.
        Disconnect();
        _serial?.Dispose();
        _cts?.Dispose();
        _messageSubject?.Dispose();
    }
}

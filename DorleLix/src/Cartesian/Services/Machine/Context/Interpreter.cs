/*
 * Turns text from a GRBL-style machine link into updates on the shared MachineContext, and lets
 * callers await the reply to a single request. Interpret holds back partial chunks until a newline
 * arrives, then hands each trimmed line to InterpretLine. InterpretLine routes each line by its
 * shape: status reports, SD file content, SD listing lines, $-settings, embedded JSON machine
 * info, and finally ok/error: summaries. The three async request methods each install one pending
 * TaskCompletionSource under _stateLock, run the caller's send action and wait; the line router
 * completes or fails that source, and each method's finally clears the state only if it still owns
 * it. Status decoding keeps the last machine position and work offset, so the work position is
 * recomputed on every status that carries MPos.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DorleLix.Modules.Cartesian.Services.Machine.Utils;
using Common = DorleLix.Modules.Cartesian.Services.Machine.Utils.Common;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Machine.Grbl;
using DorleLix.Modules.Shared.Utils;
using Newtonsoft.Json;
using ReactiveUI;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context
{
    /// <summary>
    /// Shared between the transport, which calls Interpret, and the callers awaiting requests; the
    /// request and parse state is guarded by _stateLock. At most one listing, one file read and one
    /// command wait can be pending at a time, and a second call of the same kind throws.
    /// </summary>
    public class Interpreter : ReactiveObject
    {
        /// <summary>
        /// Upper bound on the characters kept while no newline has arrived. Past it, the whole
        /// buffered tail is dropped rather than trimmed, so a stream without newlines does not keep
        /// growing the buffer.
        /// </summary>
        private const int MaxRxBufferLength = 8192;

        /// <summary>Respostas de resumo (sucesso/erro do GRBL) nunca carregam conteúdo de arquivo.</summary>
        private static bool IsSuccessfulResponse(string line) =>
            line.Equals("ok", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matches summaries such as "error:20" in any case. It works with IsSuccessfulResponse to
        /// close SD listings, SD file reads and command waits.
        /// </summary>
        private static bool IsErrorResponse(string line) =>
            line.StartsWith("error:", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Builds a snapshot from the accumulated listing text. "[FILE:/a.gc|SIZE:120]" becomes the
        /// entry ("a.gc", 120), with the leading slash removed. A "[SD Free:... Used:...
        /// Total:...]" line sets the used and total bytes; if several appear the last one wins, and
        /// if none appears both stay 0. Other lines are ignored.
        /// </summary>
        private static SdFileList.SdCardSnapshot ParseSdFileList(string response)
        {
            var files = new List<SdFileList.SdFileInfo>();
            long usedBytes = 0;
            long totalBytes = 0;
            var lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                if (line.StartsWith("[FILE:") && line.Contains("|SIZE:"))
                {
                    // Trimming the brackets and splitting on '|' gives parts[0] = "FILE:/dir/a.gc"
                    // and parts[1] = "SIZE:120"; the prefixes are then removed by Replace.
                    var parts = line.Trim('[', ']').Split('|');
                    var rawPath = parts[0].Replace("FILE:", "").Trim();
                    var rawSize = parts[1].Replace("SIZE:", "").Trim();
                    var path = rawPath.TrimStart('/');
                    // A size that is not an integer leaves size at 0, and the entry is still
                    // added.
                    long.TryParse(rawSize, out var size);

                    files.Add(new SdFileList.SdFileInfo(path, size));
                }
                else if (line.StartsWith("[SD Free:", StringComparison.OrdinalIgnoreCase))
                {
                    // The Free value is skipped. Used and Total are captured lazily up to "
                    // Total:" and the closing bracket: "[SD Free:1.2GB Used:512KB Total:1.5GB]"
                    // gives used "512KB" and total "1.5GB". If the match fails, the earlier values
                    // are kept.
                    var matchSpace = Regex.Match(
                        line,
                        @"^\[SD Free:.+? Used:(?<used>.+?) Total:(?<total>.+?)\]$",
                        RegexOptions.IgnoreCase);

                    if (matchSpace.Success)
                    {
                        usedBytes = ParseFormattedBytes(matchSpace.Groups["used"].Value);
                        totalBytes = ParseFormattedBytes(matchSpace.Groups["total"].Value);
                    }
                }
            }

            return new SdFileList.SdCardSnapshot(files, usedBytes, totalBytes);
        }

        /// <summary>
        /// Converte um tamanho legível do firmware ("512B", "2.5KB", "1.5GB"...) em bytes.
        /// A casa decimal pode ser longa; o resultado é arredondado para o byte mais próximo.
        /// </summary>
        private static long ParseFormattedBytes(string formattedSize)
        {
            // Accepts an integer or decimal number, optional whitespace, then B, KB, MB, GB or TB
            // in any case. Anything else returns 0, including a missing unit, a comma decimal
            // separator or a negative sign.
            var match = Regex.Match(
                formattedSize.Trim(),
                @"^(?<value>\d+(?:\.\d+)?)\s*(?<unit>B|KB|MB|GB|TB)$",
                RegexOptions.IgnoreCase);

            if (!match.Success ||
                !double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return 0;
            }

            // Uses binary multiples, so "2.5KB" becomes 2.5 * 1024 = 2560 and "1.5GB" becomes 1.5
            // * 1073741824 = 1610612736. The unit "B" falls to the default multiplier of 1.
            var multiplier = match.Groups["unit"].Value.ToUpperInvariant() switch
            {
                "KB" => 1024.0,
                "MB" => 1024.0 * 1024.0,
                "GB" => 1024.0 * 1024.0 * 1024.0,
                "TB" => 1024.0 * 1024.0 * 1024.0 * 1024.0,
                _ => 1.0,
            };

            // Rounds to the nearest byte: "1.0005KB" is 1024.512, which returns 1025.
            return (long)Math.Round(value * multiplier);
        }

        private readonly MachineContext _context;
        /// <summary>
        /// When true, DecodeGrblSetting builds Settings.Info from the max-travel settings, and $22
        /// no longer updates HasHoming.
        /// </summary>
        public bool PopulateInfoFromGrblSettings { get; set; }
        // Sincroniza acesso ao estado da leitura de SD e à bomba de parse do interpretador.
        private readonly object _stateLock = new();
        /// <summary>
        /// Holds the unterminated tail of received text from one Interpret call to the next.
        /// </summary>
        private readonly StringBuilder _rxBuffer = new();
        private readonly StringBuilder _sdFileListBuffer = new();
        private readonly StringBuilder _sdFileContentBuffer = new();
        /// <summary>
        /// True from RequestSdFileListAsync until ResetSdFileListRead. It enables listing-line
        /// recovery and sends ok/error lines to the listing.
        /// </summary>
        private bool _isReadingSdFileList;
        /// <summary>
        /// An "ok" arms completion only after a storage line has been seen, so an ok that arrives
        /// earlier does not end the listing.
        /// </summary>
        private bool _hasSdStorageInfo;
        private TaskCompletionSource<SdFileList.SdCardSnapshot>? _pendingSdFileListRead;
        /// <summary>
        /// Cancellation source of the grace timer now armed. Non-null means completion is armed,
        /// and replacing it turns the earlier timer's callback into a no-op.
        /// </summary>
        private CancellationTokenSource? _sdFileListGraceCts;
        private static readonly TimeSpan SdFileListGraceDelay = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Non-null while a file read is pending; during that time every line that is not a status
        /// report is taken as file content.
        /// </summary>
        private TaskCompletionSource<string>? _pendingSdFileRead;
        private IProgress<int>? _sdFileReadProgress;
        /// <summary>
        /// An expected size of 0 or less turns off percentage reports for the current read.
        /// </summary>
        private long _expectedSdFileSize;
        private long _receivedSdFileBytes;
        private int _lastReportedSdFileProgress;
        /// <summary>
        /// Refreshed on each content line, ok or error included; WaitForSdFileReadAsync measures
        /// the inactivity window from it.
        /// </summary>
        private DateTime _lastSdFileActivityUtc;
        /// <summary>
        /// Non-null while SendCommandAndWaitForConfirmationAsync waits for its ok/error.
        /// </summary>
        private TaskCompletionSource? _pendingCommandCompletion;
        /// <summary>
        /// Set by ApplyCapabilities when the JSON carries HasHoming; from then on, $22 no longer
        /// overwrites HasHoming.
        /// </summary>
        private bool _firmwareReportsHoming;
        /// <summary>
        /// Last parsed machine position per axis. It is kept across reports, so a missing or bad
        /// value reuses the earlier one.
        /// </summary>
        private double _mPosX;
        private double _mPosY;
        private double _mPosZ;
        private double _mPosA;
        /// <summary>
        /// Last reported work offset. A status without WCO reuses it when the work position is
        /// computed.
        /// </summary>
        private double _wcoX;
        private double _wcoY;
        private double _wcoZ;
        private double _wcoA;
        /// <summary>
        /// Supplies the rotary-axis enabled flag when the firmware JSON does not carry one; it
        /// reads the user setting unless it is replaced.
        /// </summary>
        public Func<bool> LegacyRotaryAxisEnabled { get; set; } = () => Globals.UserSettings.CartesianSettings.EixoRotativo;

        public Interpreter(MachineContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Entry point for raw chunks from the transport. Text after the last newline is held back
        /// and prepended to the next chunk. Chunks "&lt;Idle|MPo" and "s:1,2,3&gt;\nok\n" produce
        /// nothing on the first call, then the two lines "&lt;Idle|MPos:1,2,3&gt;" and "ok" on the
        /// second.
        /// </summary>
        public void Interpret(string msg)
        {
            // The log is skipped during a file read, so the file content is not written to the
            // debug log line by line.
            if (_pendingSdFileRead == null)
            {
                DebugLog.WriteLine("[INTERPRETER] MSG: " + msg);
            }

            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            // A whole chunk is routed under the lock, so the request methods cannot install or
            // reset pending state partway through a chunk.
            lock (_stateLock)
            {
                // A porta pode entregar cargas GRBL em chunks. Só interpreta linhas completas.
                _rxBuffer.Append(msg);
                var bufferedData = _rxBuffer.ToString();
                var lastNewLineIndex = bufferedData.LastIndexOf('\n');
                // No complete line yet, so the text stays buffered until a later chunk brings a
                // newline.
                if (lastNewLineIndex < 0)
                {
                    // Mantém o tail do buffer acumulado: descarta-o inteiro apenas se exceder o limite.
                    if (_rxBuffer.Length > MaxRxBufferLength)
                    {
                        _rxBuffer.Clear();
                    }
                    return;
                }

                // Only the text after the last newline is kept for the next call; when the chunk
                // ends with '\n', the buffer becomes empty.
                _rxBuffer.Clear();
                _rxBuffer.Append(bufferedData, lastNewLineIndex + 1, bufferedData.Length - lastNewLineIndex - 1);

                // The final newline is excluded. Trim on each line also removes '\r', so CRLF
                // input works, and blank lines are dropped.
                var completeData = bufferedData[..lastNewLineIndex];
                foreach (var rawLine in completeData.Split('\n'))
                {
                    var line = rawLine.Trim();
                    if (line.Length > 0)
                    {
                        InterpretLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// For callers that already hold whole messages. It bypasses _rxBuffer, so a last line
        /// without a newline is still handled, and any tail buffered by Interpret is neither used
        /// nor cleared.
        /// </summary>
        public void InterpretComplete(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            lock (_stateLock)
            {
                foreach (var rawLine in msg.Split('\n'))
                {
                    var line = rawLine.Trim();
                    if (line.Length > 0)
                    {
                        InterpretLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// The order of the checks matters. Status reports are decoded first, even during a file
        /// read, so the position keeps updating. A file read then takes every other line. Listing
        /// recovery runs before the settings and JSON checks, so a listing line is not misread. The
        /// ok/error summaries come last and go first to a listing, then to a pending command.
        /// </summary>
        private void InterpretLine(string line)
        {
            if (line.StartsWith('<'))
            {
                DecodeStatusMessage(line);
                return;
            }

            // Durante a leitura do arquivo, o conteúdo pode parecer uma linha GRBL comum.
            // Ele segue por uma rota hermética até ok/error, sem cair no parser geral.
            if (_pendingSdFileRead != null)
            {
                ProcessSdFileContentLine(line);
                return;
            }

            // onMessage pode chegar fragmentada em linhas menores ou maiores que o frame BLE.
            // O listing é remontado aqui, de forma independente do tamanho da notification.
            if (_isReadingSdFileList && TryRecoverSdListLine(line, "[FILE:", out var recoveredFileEntry))
            {
                AppendSdFileListEntry(recoveredFileEntry);
                return;
            }

            if (_isReadingSdFileList && TryRecoverSdListLine(line, "[SD Free:", out var recoveredStorageInfo))
            {
                AppendSdStorageInfo(recoveredStorageInfo);
                return;
            }

            // Lines such as "$22=1" are settings; this check runs before the JSON branch.
            if (line.StartsWith('$') && line.Contains('='))
            {
                DecodeGrblSetting(line);
                return;
            }

            // Firmwares antigos que não respondem o JSON não podem deixar o perfil na fonte Macro.
            // O snapshot loop consome essa flag e aplica os defaults de capacidades Genmitsu.
            if (line.StartsWith("Cooler Pointer PWM Duty", StringComparison.Ordinal) &&
                _context.Settings.Info == null)
            {
                _context.Settings.MachineInfoUnavailable = true;
                return;
            }

            // Only the span from the first '{' to the last '}' is passed on, so text around the
            // JSON is dropped; invalid JSON is ignored in DecodeMachineInfo.
            if (line.Contains('{') && line.Contains('}'))
            {
                var start = line.IndexOf('{');
                var end = line.LastIndexOf('}');
                DecodeMachineInfo(line[start..(end + 1)]);
                return;
            }

            // An error during a listing fails the listing and is not forwarded to a pending
            // command.
            if (_isReadingSdFileList && IsErrorResponse(line))
            {
                FailSdFileListRead(line);
                return;
            }

            // An ok that arrives before the storage line is not used here and can fall through to
            // a pending command.
            if (_isReadingSdFileList && _hasSdStorageInfo && IsSuccessfulResponse(line))
            {
                ArmSdFileListCompletion();
                return;
            }

            // Lines that match none of these branches are dropped without any effect.
            if (_pendingCommandCompletion != null && IsErrorResponse(line))
            {
                FailCommandCompletion(line);
                return;
            }

            if (_pendingCommandCompletion != null && IsSuccessfulResponse(line))
            {
                CompleteCommand();
            }
        }

        /// <summary>
        /// Starts a listing and waits up to 10 s by default; on timeout, WaitAsync throws
        /// TimeoutException. The result comes only from the grace timer, at least
        /// SdFileListGraceDelay after the last ok or entry that re-armed it. The finally resets the
        /// listing state only if this call still owns it.
        /// </summary>
        public async Task<SdFileList.SdCardSnapshot> RequestSdFileListAsync(Action sendRequest, TimeSpan? timeout = null)
        {
            TaskCompletionSource<SdFileList.SdCardSnapshot> pendingRead;
            lock (_stateLock)
            {
                if (_pendingSdFileListRead != null)
                {
                    throw new InvalidOperationException("Já existe uma atualização dos arquivos do cartão SD em andamento.");
                }

                // RunContinuationsAsynchronously keeps the caller's continuation off the thread
                // that completes the source while it holds _stateLock.
                pendingRead = new TaskCompletionSource<SdFileList.SdCardSnapshot>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _sdFileListBuffer.Clear();
                _isReadingSdFileList = true;
                _hasSdStorageInfo = false;
                _pendingSdFileListRead = pendingRead;
            }

            try
            {
                // sendRequest runs outside the lock, so the transport can deliver replies on
                // another thread while it runs.
                sendRequest();
                return await pendingRead.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(10));
            }
            finally
            {
                lock (_stateLock)
                {
                    // If the listing already finished and another one started, this check keeps
                    // the newer listing from being cleared.
                    if (ReferenceEquals(_pendingSdFileListRead, pendingRead))
                    {
                        ResetSdFileListRead();
                    }
                }
            }
        }

        /// <summary>
        /// Envia uma única requisição para o firmware passar a enviar o arquivo.
        ///
        /// A partir daí, a UI apenas acumula cada linha recebida até um <c>ok</c>/<c>error:</c>.
        /// Progresso e conclusão usam tamanho esperado, sem ACK por chunk.
        /// </summary>
        public async Task<string> ReadSdFileAsync(Action request, TimeSpan? inactivityTimeout = null, IProgress<int>? progress = null, long expectedSize = 0)
        {
            // The timeout here measures inactivity, not total time: each content line restarts the
            // window, so a long file can take well over 10 s in all.
            TaskCompletionSource<string> pendingRead;
            lock (_stateLock)
            {
                if (_pendingSdFileRead != null)
                {
                    throw new InvalidOperationException("Já existe uma leitura do cartão SD em andamento.");
                }

                pendingRead = new TaskCompletionSource<string>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _sdFileContentBuffer.Clear();
                _pendingSdFileRead = pendingRead;
                _sdFileReadProgress = progress;
                _expectedSdFileSize = expectedSize;
                _receivedSdFileBytes = 0;
                _lastReportedSdFileProgress = 0;
                _lastSdFileActivityUtc = DateTime.UtcNow;
            }

            // 0 is reported before the request is sent and outside the lock, so progress starts
            // from zero even if no content ever arrives.
            progress?.Report(0);

            try
            {
                request();
                return await WaitForSdFileReadAsync(pendingRead.Task, inactivityTimeout ?? TimeSpan.FromSeconds(10));
            }
            finally
            {
                lock (_stateLock)
                {
                    // The state is reset only if it still belongs to this read, as with the
                    // listing; the normal completion path has already reset it.
                    if (ReferenceEquals(_pendingSdFileRead, pendingRead))
                    {
                        ResetSdFileRead();
                    }
                }
            }
        }

        /// <summary>
        /// Envia um comando back-to-back e espera o <c>ok</c>/<c>error:</c> correspondente.
        ///
        /// Como há somente um pendente, o primeiro resumo recebido fecha a operação.
        /// Ignorar mensagens não relacionadas deixaria a próxima resposta misturar comandos.
        /// </summary>
        public async Task SendCommandAndWaitForConfirmationAsync(Action sendCommand, TimeSpan? timeout = null)
        {
            // Only ok/error lines that no listing or file read takes reach this wait. A timeout
            // throws TimeoutException after the finally clears the field, so a late ok finds
            // nothing pending and is ignored.
            TaskCompletionSource pendingCompletion;
            lock (_stateLock)
            {
                if (_pendingCommandCompletion != null)
                {
                    throw new InvalidOperationException("Já existe um comando aguardando confirmação da máquina.");
                }

                pendingCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingCommandCompletion = pendingCompletion;
            }

            try
            {
                sendCommand();
                await pendingCompletion.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(10));
            }
            finally
            {
                lock (_stateLock)
                {
                    // Reset happens only if this call still owns the pending completion, so a
                    // newer command's wait is left intact.
                    if (ReferenceEquals(_pendingCommandCompletion, pendingCompletion))
                    {
                        _pendingCommandCompletion = null;
                    }
                }
            }
        }

        /// <summary>
        /// Entries that arrive before completion is armed are only buffered; once it is armed, each
        /// entry restarts the 500 ms window.
        /// </summary>
        private void AppendSdFileListEntry(string line)
        {
            _sdFileListBuffer.AppendLine(line);

            // Cada nova entrada reinicia a janela de espera já armada, para que a listagem
            // só feche depois que as entradas pararem de chegar.
            if (_sdFileListGraceCts != null)
            {
                ArmSdFileListCompletion();
            }
        }

        /// <summary>
        /// Recording the storage line is what lets a later ok arm completion.
        /// </summary>
        private void AppendSdStorageInfo(string line)
        {
            _sdFileListBuffer.AppendLine(line);
            _hasSdStorageInfo = true;

            if (_sdFileListGraceCts != null)
            {
                ArmSdFileListCompletion();
            }
        }

        // A listagem acabou quando a linha de armazenamento chegou e nenhuma
        // entrada nova apareceu durante o grace period.
        private void ArmSdFileListCompletion()
        {
            // Cancelling the previous source cancels its delay, and OnlyOnRanToCompletion skips
            // the continuation of a cancelled delay.
            _sdFileListGraceCts?.Cancel();
            var cts = new CancellationTokenSource();
            _sdFileListGraceCts = cts;

            // The continuation takes the lock again and checks that cts is still current, so a
            // timer that fired just as it was replaced or reset does nothing. For example, an ok
            // at t = 0 and an entry at t = 0.3 s complete the listing at about t = 0.8 s if
            // nothing else arrives.
            _ = Task.Delay(SdFileListGraceDelay, cts.Token).ContinueWith(_ =>
            {
                lock (_stateLock)
                {
                    if (ReferenceEquals(_sdFileListGraceCts, cts))
                    {
                        CompleteSdFileListRead();
                    }
                }
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        // Recupera linhas de listagem fundidas ao prefixo de uma resposta antes do parse.
        private static bool TryRecoverSdListLine(string line, string marker, out string recovered)
        {
            // The marker may sit at index 0 to 3, in any case, and whatever comes before it is
            // dropped: "ok[FILE:/a.gc|SIZE:1]" gives "[FILE:/a.gc|SIZE:1]". A marker further in
            // returns false with the line unchanged.
            var index = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0 || index > 3)
            {
                recovered = line;
                return false;
            }

            recovered = line[index..];
            return true;
        }

        private void CompleteSdFileListRead()
        {
            // The source and the text are captured first, because the reset clears both; parsing
            // then runs while the caller still holds _stateLock.
            var pendingRead = _pendingSdFileListRead;
            var response = _sdFileListBuffer.ToString();
            ResetSdFileListRead();
            var snapshot = ParseSdFileList(response);
            pendingRead?.TrySetResult(snapshot);
        }

        private void FailSdFileListRead(string errorResponse)
        {
            // The exception message carries the firmware's error line, such as "error:20".
            var pendingRead = _pendingSdFileListRead;
            ResetSdFileListRead();
            pendingRead?.TrySetException(new InvalidOperationException(
                $"A máquina recusou a listagem do cartão SD ({errorResponse})."));
        }

        private void ResetSdFileListRead()
        {
            // Cancelling stops any armed grace timer. Clearing the pending source makes the
            // ReferenceEquals check in RequestSdFileListAsync fail.
            _sdFileListGraceCts?.Cancel();
            _sdFileListGraceCts = null;
            _sdFileListBuffer.Clear();
            _isReadingSdFileList = false;
            _hasSdStorageInfo = false;
            _pendingSdFileListRead = null;
        }

        private void ProcessSdFileContentLine(string line)
        {
            // Guards against a call after a reset, while the read is no longer pending.
            if (_pendingSdFileRead == null)
            {
                return;
            }

            _lastSdFileActivityUtc = DateTime.UtcNow;

            // ok and error: end the read. A file line that is exactly "ok" or starts with "error:"
            // would end it the same way.
            if (IsSuccessfulResponse(line))
            {
                CompleteSdFileRead();
                return;
            }

            if (IsErrorResponse(line))
            {
                FailSdFileRead(line);
                return;
            }

            // Lines arrive trimmed and blank lines are skipped earlier, so surrounding whitespace
            // and empty lines in the file are absent here. AppendLine adds Environment.NewLine
            // after each line.
            _sdFileContentBuffer.AppendLine(line);
            ReportSdFileReadProgress(line);
        }

        /// <summary>
        /// Avança o progresso a partir do tamanho pedido ao firmware.
        ///
        /// O teto de 99% reserva os 100% para a conclusão da leitura.
        /// </summary>
        private void ReportSdFileReadProgress(string line)
        {
            // Without a progress sink or a positive expected size, the byte count is not kept at
            // all.
            if (_sdFileReadProgress == null || _expectedSdFileSize <= 0)
            {
                return;
            }

            // Bytes recebidos mais o "\n" que o consumidor recoloca ao remontar as linhas.
            _receivedSdFileBytes += Encoding.UTF8.GetByteCount(line) + 1;

            // Integer division truncates the percentage. After 143 such lines, 1001 * 100 / 1000 =
            // 100, which is capped at 99.
            var percent = (int)Math.Min(99L, _receivedSdFileBytes * 100 / _expectedSdFileSize);
            // Only increases are reported, so repeated or smaller percentages do not reach the
            // sink.
            if (percent <= _lastReportedSdFileProgress)
            {
                return;
            }

            _lastReportedSdFileProgress = percent;
            _sdFileReadProgress.Report(percent);
        }

        private async Task<string> WaitForSdFileReadAsync(Task<string> pendingRead, TimeSpan inactivityTimeout)
        {
            // Waits until the deadline computed from the last activity, then recomputes it. With a
            // 10 s timeout, a last line at t = 4 s and a check at t = 10 s leave 4 s remaining.
            // This loop reads the timestamp without the lock.
            while (!pendingRead.IsCompleted)
            {
                var remaining = _lastSdFileActivityUtc + inactivityTimeout - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    // The finally in ReadSdFileAsync then resets the read state.
                    throw new TimeoutException("A máquina parou de enviar o arquivo do cartão SD.");
                }

                await Task.WhenAny(pendingRead, Task.Delay(remaining));
            }

            // Awaiting the task returns the content, or rethrows the InvalidOperationException set
            // by FailSdFileRead.
            return await pendingRead;
        }

        private void CompleteSdFileRead()
        {
            var pendingRead = _pendingSdFileRead;
            var content = _sdFileContentBuffer.ToString();
            // 100 is reported before the reset drops the progress reference.
            _sdFileReadProgress?.Report(100);
            ResetSdFileRead();
            pendingRead?.TrySetResult(content);
        }

        private void FailSdFileRead(string errorResponse)
        {
            // The source is captured before the reset, then faulted with the firmware's error line
            // in the message.
            var pendingRead = _pendingSdFileRead;
            ResetSdFileRead();
            pendingRead?.TrySetException(new InvalidOperationException(
                $"A máquina recusou a leitura do arquivo ({errorResponse})."));
        }

        private void ResetSdFileRead()
        {
            // Clearing the pending source makes the ownership check in ReadSdFileAsync fail, so
            // the reset is not repeated.
            _pendingSdFileRead = null;
            _sdFileReadProgress = null;
            _expectedSdFileSize = 0;
            _receivedSdFileBytes = 0;
            _lastReportedSdFileProgress = 0;
            _sdFileContentBuffer.Clear();
            _lastSdFileActivityUtc = default;
        }

        private void CompleteCommand()
        {
            // The field is cleared before completing, so a caller's continuation can start the
            // next command at once.
            var pendingCompletion = _pendingCommandCompletion;
            _pendingCommandCompletion = null;
            pendingCompletion?.TrySetResult();
        }

        private void FailCommandCompletion(string errorResponse)
        {
            var pendingCompletion = _pendingCommandCompletion;
            _pendingCommandCompletion = null;
            pendingCompletion?.TrySetException(new InvalidOperationException(
                $"A máquina recusou o comando ({errorResponse})."));
        }

        /// <summary>
        /// Removes '&lt;' and everything after the first '&gt;', then splits on '|'; the first
        /// field becomes the state. "&lt;Idle|MPos:10,5,0|WCO:2,1,0|Pn:D&gt;" gives Idle, door
        /// open, and position X = 8, Y = 4, Z = 0.
        /// </summary>
        private void DecodeStatusMessage(string msg)
        {
            var cleanMsg = msg.Replace("<", "").Split('>')[0];
            var parts = cleanMsg.Split('|');
            _context.States.CurrentState = DecodeState(parts[0]);

            var receivedMachinePosition = false;
            var doorPinOpen = false;
            MachineState? sensorError = null;
            foreach (var part in parts)
            {
                if (part.StartsWith("Pn:"))
                {
                    // Looks for 'D' only after the "Pn:" prefix, so "Pn:XYD" also counts as the
                    // door being open.
                    doorPinOpen = part.IndexOf('D', "Pn:".Length) >= 0;
                }
                else if (part.StartsWith("Sen:"))
                {
                    var state = DecodeSensors(part);
                    // A Sen field with readings returns null, which keeps any error found earlier
                    // in the same report.
                    sensorError = state ?? sensorError;
                }
                else if (part.StartsWith("MPos:"))
                {
                    DecodeMachinePosition(part);
                    receivedMachinePosition = true;
                }
                else if (part.StartsWith("WCO:"))
                {
                    DecodeWorkCoordinateOffset(part);
                }
            }

            // Both flags are rewritten on every status, so a report without Pn or Sen clears them.
            _context.States.DoorPinOpen = doorPinOpen;
            _context.States.SensorError = sensorError;

            // The work position is recomputed only when MPos is present; a report with WCO alone
            // just stores the offset.
            if (receivedMachinePosition)
            {
                UpdateWorkPosition();
            }
        }

        private void DecodeMachinePosition(string msg)
        {
            // Each axis is updated only when its value is present and parses in the invariant
            // culture. A three-value report leaves A unchanged.
            var values = msg["MPos:".Length..].Split(',');
            if (values.Length >= 1 && double.TryParse(values[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
            {
                _mPosX = x;
            }

            if (values.Length >= 2 && double.TryParse(values[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                _mPosY = y;
            }

            if (values.Length >= 3 && double.TryParse(values[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                _mPosZ = z;
            }

            if (values.Length >= 4 && double.TryParse(values[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
            {
                _mPosA = a;
            }
        }

        // O GRBL reporta MPos no status. Guardamos o último offset reportado e
        // derivamos a posição de trabalho a partir dele.
        private void DecodeWorkCoordinateOffset(string msg)
        {
            // Same rule as for MPos: missing or unparsable axes keep the previous offset.
            var values = msg["WCO:".Length..].Split(',');
            if (values.Length >= 1 && double.TryParse(values[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
            {
                _wcoX = x;
            }

            if (values.Length >= 2 && double.TryParse(values[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                _wcoY = y;
            }

            if (values.Length >= 3 && double.TryParse(values[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                _wcoZ = z;
            }

            if (values.Length >= 4 && double.TryParse(values[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
            {
                _wcoA = a;
            }
        }

        private void UpdateWorkPosition()
        {
            // Work position is machine position minus offset: MPos X 10 with WCO X 2 gives X = 8.
            _context.Position.X = _mPosX - _wcoX;
            _context.Position.Y = _mPosY - _wcoY;
            _context.Position.Z = _mPosZ - _wcoZ;
            _context.Position.A = _mPosA - _wcoA;
        }

        private MachineState? DecodeSensors(string msg)
        {
            // A single value is an error code: "Sen:2" maps to SensorErrorWaterLevel, and any
            // other code to the generic SensorError. Three or more values are stored as raw
            // reading strings and return null. Exactly two values store nothing and also return
            // null.
            var msgData = msg["Sen:".Length..];
            var parts = msgData.Split(',');

            // Formato antigo/erro lógico: Sen:<codigo>
            if (parts.Length == 1)
            {
                return msgData switch
                {
                    "1" => MachineState.SensorErrorTemperature,
                    "2" => MachineState.SensorErrorWaterLevel,
                    "3" => MachineState.SensorErrorWaterFlow,
                    _ => MachineState.SensorError,
                };
            }

            // Formato novo: Sen:<Therm>,<Level>,<Flow>
            if (parts.Length >= 3)
            {
                _context.Sensors.Therm = parts[0];
                _context.Sensors.Level = parts[1];
                _context.Sensors.Flowrate = parts[2];
            }

            return null;
        }

        // Mantém o snapshot experimental do firmware/MSP, sem assumir que $$ existe.
        private void DecodeGrblSetting(string line)
        {
            // The key keeps its '$': "$22=1" gives key "$22" and value "1". splitIndex <= 1
            // rejects lines with nothing between '$' and '='.
            var splitIndex = line.IndexOf('=');
            if (splitIndex <= 1)
            {
                return;
            }

            var previousSettings = _context.Settings.GrblSettings;
            var key = line[..splitIndex].Trim();
            var value = line[(splitIndex + 1)..].Trim();
            // The result of WithSetting is assigned back, so the context holds the updated
            // settings.
            var updatedSettings = previousSettings.WithSetting(key, value);
            _context.Settings.GrblSettings = updatedSettings;

            // O MSP/Gcode prevalece; $22 preenche durante o boot e serve só ao fallback.
            if (!PopulateInfoFromGrblSettings &&
                !_firmwareReportsHoming &&
                updatedSettings.HomingCycleEnabled is { } hasHoming)
            {
                _context.Capabilities.HasHoming = hasHoming;
            }

            var rotaryAxis = _context.Actuators.RotaryAxis;
            // The diameter is taken from steps per mm only for a rotary axis whose setting the
            // firmware does not store, only on that axis's own setting line, and only for a
            // positive value.
            if (_context.Capabilities.HasRotaryAxis && !_context.Capabilities.FirmwareStoresRotaryAxis &&
                updatedSettings.StepsPerMmOf(rotaryAxis.AxisLetter) is { } stepsPerMm && stepsPerMm > 0 &&
                line.StartsWith(rotaryAxis.StepsPerMmSetting))
            {
                rotaryAxis.UpdateDiameterFromMachine(RotaryAxisConfiguration.DiameterFromStepsPerMm((decimal)stepsPerMm));
            }

            if (!PopulateInfoFromGrblSettings)
            {
                return;
            }

            // Nothing is built until both max-travel values have been received.
            if (updatedSettings.MaxTravelXMm is null || updatedSettings.MaxTravelYMm is null)
            {
                return;
            }

            // Invariant formatting keeps the comparison and stored text independent of locale;
            // 300.5 becomes "300.5".
            var maxTravelX = updatedSettings.MaxTravelXMm.Value.ToString(CultureInfo.InvariantCulture);
            var maxTravelY = updatedSettings.MaxTravelYMm.Value.ToString(CultureInfo.InvariantCulture);
            var currentInfo = _context.Settings.Info;
            // When the values match, the existing Info is kept and not replaced on every repeated
            // setting line.
            if (currentInfo is not null &&
                currentInfo.MaxTravelX == maxTravelX &&
                currentInfo.MaxTravelY == maxTravelY)
            {
                return;
            }

            // The new Info holds only the two travel values and replaces any earlier Info object.
            _context.Settings.Info = new MachineInfo
            {
                MaxTravelX = maxTravelX,
                MaxTravelY = maxTravelY
            };
        }

        /// <summary>
        /// Only the first MachineInfo element is used. Capabilities are applied first, unparsable
        /// numbers keep their earlier values, and Info is assigned last. Any exception is
        /// swallowed, so updates made before it stay in place.
        /// </summary>
        private void DecodeMachineInfo(string json)
        {
            try
            {
                var response = JsonConvert.DeserializeObject<MachineInfoResponse>(json);
                if (response?.MachineInfo?.FirstOrDefault() is { } info)
                {
                    ApplyCapabilities(info);
                    if (int.TryParse(info.CoolerPointerPwmJob, NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out var coolerPointerPwmJob))
                    {
                        _context.Actuators.CoolerPointerPwmJob = coolerPointerPwmJob;
                    }

                    if (int.TryParse(info.CoolerPointerPwmIdle, NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out var coolerPointerPwmIdle))
                    {
                        _context.Actuators.CoolerPointerPwmIdle = coolerPointerPwmIdle;
                    }

                    _context.Actuators.CoolerOn = Common.ParseMachineBool(info.Cooler, false);
                    _context.Actuators.MistOn = Common.ParseMachineBool(info.Pump, false);
                    _context.Actuators.MotorsLocked = Common.ParseMachineBool(info.MotorsLocked, false);

                    var rotaryAxis = _context.Actuators.RotaryAxis;
                    // The firmware counts as storing the rotary flag when the field is not blank;
                    // otherwise LegacyRotaryAxisEnabled decides. This flag also controls the
                    // diameter update in DecodeGrblSetting.
                    _context.Capabilities.FirmwareStoresRotaryAxis = !string.IsNullOrWhiteSpace(info.RotaryAxisEnabled);
                    rotaryAxis.UpdateEnabledFromMachine(
                        _context.Capabilities.FirmwareStoresRotaryAxis
                            ? Common.ParseMachineBool(info.RotaryAxisEnabled, false)
                            : LegacyRotaryAxisEnabled());
                    // Only a positive diameter is applied; zero, negative or unparsable values
                    // leave the axis as it is.
                    if (decimal.TryParse(info.RotaryDiameterMm, NumberStyles.Float, CultureInfo.InvariantCulture,
                            out var rotaryDiameterMm) && rotaryDiameterMm > 0)
                    {
                        rotaryAxis.UpdateDiameterFromMachine(rotaryDiameterMm);
                    }

                    if (int.TryParse(info.LaserAimPower, NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out var laserAimPower))
                    {
                        _context.Actuators.AimLaserPower = laserAimPower;
                    }

                    ApplySensorState(info);
                    _context.Settings.Info = info;
                }
            }
            catch (Exception)
            {
                // JSON inválido é ignorado.
            }
        }

        /// <summary>
        /// The order matters: HasSensors and HasCoolerPwm are set first because the flags after
        /// them depend on them. Each flag passes its current value as the second argument.
        /// </summary>
        private void ApplyCapabilities(MachineInfo info)
        {
            var capabilities = _context.Capabilities;
            capabilities.HasSensors = Common.ParseMachineBool(info.HasSensors, capabilities.HasSensors);
            // Sensor-type flags are forced false whenever HasSensors is false.
            capabilities.HasTemperatureSensor = capabilities.HasSensors && Common.ParseMachineBool(info.HasTemperatureSensor, capabilities.HasTemperatureSensor);
            capabilities.HasWaterLevelSensor = capabilities.HasSensors && Common.ParseMachineBool(info.HasWaterLevelSensor, capabilities.HasWaterLevelSensor);
            capabilities.HasWaterFlowSensor = capabilities.HasSensors && Common.ParseMachineBool(info.HasWaterFlowSensor, capabilities.HasWaterFlowSensor);
            capabilities.HasCoolerPwm = Common.ParseMachineBool(info.HasCoolerPwm, capabilities.HasCoolerPwm);
            capabilities.CoolerPointerIsLed = capabilities.HasCoolerPwm && Common.ParseMachineBool(info.CoolerPointerIsLed, false);
            // HasCoolerActuator needs cooler PWM and a pointer that is not an LED.
            capabilities.HasCoolerActuator = capabilities.HasCoolerPwm && !capabilities.CoolerPointerIsLed;
            capabilities.HasZAxis = Common.ParseMachineBool(info.HasZAxis, capabilities.HasZAxis);
            capabilities.HasRotaryAxis = Common.ParseMachineBool(info.HasRotaryAxis, capabilities.HasRotaryAxis);
            // Firmwares antigos não reportam HasHoming: usa o $22 do GRBL ou mantém o valor atual.
            _firmwareReportsHoming = !string.IsNullOrWhiteSpace(info.HasHoming);
            // Without a HasHoming field, the $22 value read so far is used; if there is none, the
            // current value stays.
            capabilities.HasHoming = _firmwareReportsHoming
                ? Common.ParseMachineBool(info.HasHoming, capabilities.HasHoming)
                : (_context.Settings.GrblSettings.HomingCycleEnabled ?? capabilities.HasHoming);
            // Depends only on whether the field is present, not on its value.
            capabilities.HasSpindleSpeedCoefficient = !string.IsNullOrWhiteSpace(info.SpindleSpeedCoefficient);
        }

        private void ApplySensorState(MachineInfo info)
        {
            // Each sensor counts as enabled only when the master Sensors flag is on as well.
            var sensorsEnabled = Common.ParseMachineBool(info.Sensors, false);
            var thermEnabled = sensorsEnabled && Common.ParseMachineBool(info.Therm, false);
            var levelEnabled = sensorsEnabled && Common.ParseMachineBool(info.Level, false);
            var flowrateEnabled = sensorsEnabled && Common.ParseMachineBool(info.Flowrate, false);

            _context.Sensors.Enabled = sensorsEnabled;
            _context.Sensors.ThermEnabled = thermEnabled;
            _context.Sensors.LevelEnabled = levelEnabled;
            _context.Sensors.FlowrateEnabled = flowrateEnabled;

            // Readings of disabled sensors are cleared to empty, so stale values do not remain.
            if (!thermEnabled)
            {
                _context.Sensors.Therm = string.Empty;
            }

            if (!levelEnabled)
            {
                _context.Sensors.Level = string.Empty;
            }

            if (!flowrateEnabled)
            {
                _context.Sensors.Flowrate = string.Empty;
            }
        }

        public static MachineState DecodeState(string msg)
        {
            // Matches are exact and case-sensitive: "Hold:1", "Door:2" or "idle" map to Closed,
            // and a first field starting with "Sen:" maps to Hold.
            return msg switch
            {
                "Idle" => MachineState.Idle,
                "Jog" => MachineState.Jog,
                "Run" => MachineState.Run,
                "Alarm" => MachineState.Alarm,
                "Door:1" => MachineState.DoorOpen,
                "Door:0" => MachineState.DoorClosed,
                "Home" => MachineState.Home,
                "Hold:0" => MachineState.Hold,
                _ when msg.StartsWith("Sen:") => MachineState.Hold,
                _ => MachineState.Closed
            };
        }

        // Request-Response: o host dispara este comando e usa a resposta apenas para alertas.
        // O núcleo fica independente de UI para ser verificado sem Avalonia.
        public static string GetTargetTelraVikVersion(string msg)
        {
            var lines = msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return "";
            }

            // Only the first non-empty line is searched, split on '#'. Example: "A#TelraVik
            // version: abc#B" returns "abc". When the marker is absent, or msg is empty, an empty
            // string is returned.
            msg = lines[0];
            var messageTable = msg.Split('#');
            // The first segment that contains the marker wins, and the value is the trimmed text
            // after that segment's first colon.
            foreach (var message in messageTable)
            {
                if (message.Contains("TelraVik version:"))
                {
                    return message[(message.IndexOf(":") + 1)..].Trim();
                }
            }

            return "";
        }
    }
}

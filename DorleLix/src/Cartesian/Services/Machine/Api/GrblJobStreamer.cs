using DorleLix.Modules.Shared.Services.Machine.Connection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Cartesian.Services.Machine.Api
{
    /// <summary>
    /// Transmite um job G-code para controladores GRBL usando controle de fluxo por contagem de caracteres:
    /// mantém no buffer de recepção do controlador tantas linhas quanto couberem e confirma cada linha
    /// pela resposta <c>ok</c> (ou <c>error:</c>) do controlador.
    /// </summary>
    /// <remarks>
    /// Funciona sobre qualquer <see cref="IConnection"/> (USB ou Wi-Fi).
    /// </remarks>
    public class GrblJobStreamer
    {
        /// <summary>
        /// A line is sent only if its length plus the newline fits in what is left. For example,
        /// with 100 bytes in use, a 20-character line (21 bytes) waits for an ack.
        /// </summary>
        private const int RxBufferCapacity = 120; // bytes reservados no buffer de recepção do controlador
        /// <summary>
        /// Without ackStallTimeout, the connection is checked once per window, and waiting goes on
        /// while it is alive.
        /// </summary>
        private const int LivenessPollTimeoutMs = 60000;
        /// <summary>
        /// The lost-ack check runs between these slices, so it reacts within about 250 ms.
        /// </summary>
        private const int WaitSliceMs = 250;

        /// <summary>
        /// The lookahead keeps G40/G41 out while accepting G4, G04 and g004. The captured P value
        /// is in seconds.
        /// </summary>
        private static readonly Regex DwellPattern = new Regex(
            @"^G0*4(?![0-9]).*?P\s*([0-9]*\.?[0-9]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly IConnection _connection;
        private readonly TimeSpan? _ackStallTimeout;
        private readonly StringBuilder _rxBuffer = new StringBuilder();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _bufferLock = new object();
        /// <summary>
        /// FIFO because the controller acks lines in send order. Each ok or error: frees the bytes
        /// of the oldest pending line.
        /// </summary>
        private readonly Queue<(int Len, long DwellMs)> _pendingLines = new Queue<(int, long)>();
        private readonly long _lostAckIdleMs;
        /// <summary>
        /// -1 means no continuous Idle streak is being timed.
        /// </summary>
        private long _idleSinceMs = -1;
        private readonly SemaphoreSlim _bufferChanged = new SemaphoreSlim(0);
        private int _bufferInUse;
        private int _ackedCount;
        private int _totalCount;
        private IProgress<int> _progress;


        /// <summary>
        /// Fonte de tempo usada pela detecção de ack perdido. <c>Environment.TickCount64</c> em produção;
        /// injetável em testes para simular a passagem do tempo sem esperar a janela real.
        /// </summary>
        internal Func<long> NowMs { get; init; } = () => Environment.TickCount64;

        /// <summary>
        /// Valor padrão do tempo ocioso para considerar um ack perdido: 3 s.
        /// </summary>
        public static readonly TimeSpan DefaultLostAckIdleTime = TimeSpan.FromSeconds(3);

        /// <param name="connection">Conexão ativa com a máquina.</param>
        /// <param name="ackStallTimeout">
        /// Intervalo máximo sem resposta do controlador antes que o job seja encerrado como falha.
        /// <c>null</c> (padrão) = sem teto rígido: o job só falha quando a conexão deixa de estar ativa.
        /// </param>
        /// <param name="lostAckIdleTime">
        /// Tempo contínuo em que a máquina precisa reportar <c>Idle</c> enquanto há linhas pendentes de ACK
        /// para considerar que os ACKs foram perdidos e liberar o buffer. Padrão
        /// <see cref="DefaultLostAckIdleTime"/> (3 s).
        /// </param>
        public GrblJobStreamer(IConnection connection, TimeSpan? ackStallTimeout = null, TimeSpan? lostAckIdleTime = null)
        {
            _connection = connection;
            _ackStallTimeout = ackStallTimeout;
            _lostAckIdleMs = (long)(lostAckIdleTime ?? DefaultLostAckIdleTime).TotalMilliseconds;
        }

        /// <summary>
        /// Solicita o aborto do envio em andamento: nenhuma linha nova é enviada.
        /// </summary>
        public void Cancel() => _cts.Cancel();

        /// <param name="content">Conteúdo do job inteiro (CRLF ou LF); linhas vazias e comentários são ignorados.</param>
        /// <param name="progress">Opcional: reporta o percentual de linhas confirmadas pela máquina (0–100).</param>
        /// <returns>
        /// <c>true</c> se todo o job foi enviado e confirmado; <c>false</c> se a conexão caiu ou a espera
        /// por confirmação esgotou. Cancelamento por <see cref="Cancel"/> levanta
        /// <see cref="OperationCanceledException"/> e zera o progresso.
        /// </returns>
        public Task<bool> RunAsync(string content, IProgress<int> progress = null)
        {
            // Progress counts only lines that survive trimming and filtering, so blanks and
            // comments do not dilute the percentage.
            var lines = (content ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(IsGcodeLine)
                .ToArray();

            return RunAsync(lines, lines.Length, progress);
        }

        /// <summary>
        /// Envia uma sequência arbitrária de linhas G-code já prontas, sem reportar progresso.
        /// </summary>
        public Task<bool> RunAsync(IEnumerable<string> lines) =>
            RunAsync(lines, totalCount: 0, null);

        /// <summary>
        /// _cts is never replaced, so after Cancel any later run on this instance throws at its
        /// first line.
        /// </summary>
        private async Task<bool> RunAsync(IEnumerable<string> lines, int totalCount, IProgress<int> progress)
        {
            _progress = progress;
            _totalCount = totalCount;
            _ackedCount = 0;
            progress?.Report(0);

            // The subscription is made before the first send so no early ack is missed.
            var subscription = _connection.MessageReceived.Subscribe(OnMessage);
            try
            {
                bool sentAny = false;

                foreach (var line in lines)
                {
                    _cts.Token.ThrowIfCancellationRequested();

                    // Caracteres consumidos pela linha + a quebra de linha acrescentada no envio.
                    int lineLen = line.Length + 1;

                    // Any ack or lost-ack release wakes the loop, which then retries the
                    // reservation.
                    while (!TryReserveBufferSpace(lineLen, DwellMs(line)))
                    {
                        if (!await WaitForBufferChangeAsync())
                            return false;
                    }

                    _connection.SendCommand(line);
                    sentAny = true;
                }

                // Espera todas as linhas enviadas serem confirmadas antes de retornar.
                while (!AllAcked())
                {
                    if (!await WaitForBufferChangeAsync())
                        return false;
                }

                // With lines sent, 100 comes from ReportProgress as acks reach the total. An empty
                // job only gets it here.
                if (!sentAny)
                    progress?.Report(100); // nada a enviar → job concluído

                return true;
            }
            catch (OperationCanceledException)
            {
                progress?.Report(0); // cancelado → parou no meio, sem indicar sucesso
                throw;
            }
            finally
            {
                subscription?.Dispose();
            }
        }

        // -------------------------------------------------------------------------------------------------
        // Controle de ocupação do buffer
        // -------------------------------------------------------------------------------------------------

        /// <summary>
        /// Reserva a vaga da linha no buffer, registrando-a como pendente de confirmação junto com o tempo
        /// de dwell que ela exige. Retorna <c>false</c> quando a linha não cabe.
        /// </summary>
        private bool TryReserveBufferSpace(int lineLen, long dwellMs)
        {
            lock (_bufferLock)
            {
                if (_bufferInUse + lineLen > RxBufferCapacity)
                    return false;

                _bufferInUse += lineLen;
                _pendingLines.Enqueue((lineLen, dwellMs));
                _idleSinceMs = -1; // uma linha nova aguardando ack invalida o ocioso anterior
                return true;
            }
        }

        private bool AllAcked()
        {
            lock (_bufferLock)
            {
                return _pendingLines.Count == 0;
            }
        }

        /// <summary>Tempo de parada física declarado por <c>G4 P&lt;s&gt;</c> (em ms); 0 quando não há.</summary>
        private static long DwellMs(string line)
        {
            var match = DwellPattern.Match(line);
            // Rounded up, so "G4 P0.0015" gives 2 ms. An unparsable value gives 0.
            return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
                ? (long)Math.Ceiling(seconds * 1000)
                : 0;
        }

        /// <summary>
        /// Aguarda uma mudança no buffer (um ack recebido ou acks perdidos liberados). Retorna <c>false</c>
        /// quando a conexão caiu ou o limite de espera por ack esgotou.
        /// </summary>
        private async Task<bool> WaitForBufferChangeAsync()
        {
            long waitMs = _ackStallTimeout.HasValue
                ? (long)_ackStallTimeout.Value.TotalMilliseconds
                : LivenessPollTimeoutMs;

            long waitStart = Environment.TickCount64;
            // On Cancel, WaitAsync throws OperationCanceledException, which reaches the catch in
            // RunAsync.
            while (!await _bufferChanged.WaitAsync(WaitSliceMs, _cts.Token))
            {
                if (TryReleaseLostAcks())
                    return true;

                if (Environment.TickCount64 - waitStart >= waitMs)
                {
                    // The connection is checked only when a window expires, not on every slice.
                    if (!IsConnectionAlive())
                        return false;

                    // A configured timeout fails on its first expiry. Without one, the window
                    // restarts indefinitely.
                    if (_ackStallTimeout.HasValue)
                        return false;

                    waitStart = Environment.TickCount64; // reinicia a janela de espera
                }
            }

            return true;
        }

        /// <summary>
        /// Libera todas as linhas pendentes quando a máquina reporta <c>Idle</c> há mais tempo que a janela
        /// de ack perdido somada aos dwells pendentes.
        /// </summary>
        private bool TryReleaseLostAcks()
        {
            lock (_bufferLock)
            {
                // Dwells extend the window. A pending "G4 P2" with the 3 s default needs 5000 ms
                // of continuous Idle.
                if (_pendingLines.Count == 0 || _idleSinceMs < 0 || NowMs() - _idleSinceMs < _lostAckIdleMs + _pendingLines.Sum(p => p.DwellMs))
                    return false;

                int lostAcks = _pendingLines.Count;
                _pendingLines.Clear();
                _bufferInUse = 0; // máquina ociosa, mas o ack sumiu: libera todo o buffer
                _idleSinceMs = -1; // recomeça o contador
                // Progress can jump several lines at once here.
                _ackedCount += lostAcks; // linhas com ack perdido contam como confirmadas
            }

            ReportProgress();
            return true;
        }

        /// <summary>
        /// Reporta o percentual de linhas confirmadas.
        /// </summary>
        private void ReportProgress()
        {
            // The IEnumerable overload passes 0, so it never reports. Min caps the value because
            // stray oks still increment _ackedCount.
            if (_totalCount > 0)
                _progress?.Report(Math.Min(100, _ackedCount * 100 / _totalCount));
        }

        /// <summary>
        /// Verifica pelo status da conexão se o transporte ainda está ativo.
        /// </summary>
        private bool IsConnectionAlive()
        {
            return _connection switch
            {
                UsbConnection usb => usb.IsConnected,
                WiFiConnection wifi => wifi.IsConnected,
                _ => true
            };
        }

        private static bool IsGcodeLine(string line) => line.Length > 0 && !line.StartsWith(';') && !line.StartsWith('(');

        /// <summary>
        /// Acumula as mensagens da conexão e processa as linhas completas: relatórios de status
        /// <c>&lt;...&gt;</c> (detecção de <c>Idle</c>) e respostas <c>ok</c> / <c>error:</c> das linhas G-code.
        /// </summary>
        /// <remarks>
        /// Uma mensagem pode chegar no meio de uma linha, então o trecho depois do último <c>\n</c> fica no buffer.
        /// </remarks>
        private void OnMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return;

            // Lock order is _rxBuffer then _bufferLock. TryReleaseLostAcks takes only _bufferLock,
            // so keep this order.
            lock (_rxBuffer)
            {
                _rxBuffer.Append(msg);
                string all = _rxBuffer.ToString();
                int lastNewline = all.LastIndexOf('\n');

                if (lastNewline < 0)
                    return;

                _rxBuffer.Clear();
                // The partial tail after the last newline is kept for the next message.
                _rxBuffer.Append(all, lastNewline + 1, all.Length - lastNewline - 1);

                foreach (var raw in all[..lastNewline].Split('\n'))
                {
                    var response = raw.Trim();

                    if (response.StartsWith('<'))
                    {
                        lock (_bufferLock)
                        {
                            // Any other state resets the streak. Idle sets the start only once, so
                            // the timer measures continuous Idle.
                            if (!response.StartsWith("<Idle", StringComparison.OrdinalIgnoreCase))
                                _idleSinceMs = -1;
                            else if (_idleSinceMs < 0)
                                _idleSinceMs = NowMs();
                        }
                        continue;
                    }

                    var isError = response.StartsWith("error:", StringComparison.OrdinalIgnoreCase);

                    if (!response.Equals("ok", StringComparison.OrdinalIgnoreCase) && !isError)
                        continue;

                    lock (_bufferLock)
                    {
                        // An ok with nothing pending still counts and still signals the waiter.
                        if (_pendingLines.TryDequeue(out var pending))
                            _bufferInUse -= pending.Len;

                        _idleSinceMs = -1; // qualquer ack (ok ou error:) invalida o ocioso para a detecção de ack perdido
                        _ackedCount++;
                    }

                    ReportProgress();
                    _bufferChanged.Release();
                }
            }
        }
    }
}

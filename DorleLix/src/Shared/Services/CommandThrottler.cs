using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services
{
    /// <summary>
    /// Sistema de fila e throttling para comandos da Galvo.
    /// Garante que comandos sejam executados em ordem e com delay mínimo entre eles.
    /// </summary>
    public class CommandThrottler
    {
        /// <summary>
        /// With the default maxQueueSize of 1, a command arriving while another is waiting is
        /// dropped. The command being executed has already left the queue and doesn't count.
        /// </summary>
        private readonly ConcurrentQueue<(Func<Task> Command, string Name)> _commandQueue = new();
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private bool _isProcessing;
        private DateTime _lastCommandTime = DateTime.MinValue;
        private readonly TimeSpan _minInterval;
        private readonly int _maxQueueSize;

        // Eventos para notificar a UI
        public event Action<string>? OnCommandExecuted;
        public event Action<Exception>? OnCommandError;

        /// <summary>
        /// Cria um throttler com intervalo mínimo padrão de 2.5 segundos.
        /// </summary>
        /// <param name="minIntervalMs">Intervalo mínimo entre comandos em milissegundos</param>
        /// <param name="maxQueueSize">Tamanho máximo da fila (novos comandos são descartados quando cheia)</param>
        public CommandThrottler(int minIntervalMs = 2500, int maxQueueSize = 1)
        {
            _minInterval = TimeSpan.FromMilliseconds(minIntervalMs);
            _maxQueueSize = maxQueueSize;
        }

        // Dicionário para debounce por tipo de comando
        private readonly Dictionary<string, DateTime> _lastCommandByType = new();
        private readonly TimeSpan _debounceInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Enfileira um comando para execução assíncrona.
        /// </summary>
        public async Task EnqueueAsync(Func<Task> command, string commandName = "Command")
        {
            // DEBOUNCE: Ignorar se mesmo tipo foi enviado há menos de 500ms
            lock (_lastCommandByType)
            {
                // Debounce is per commandName and uses wall-clock time. A repeat within 500 ms is
                // dropped without running.
                if (_lastCommandByType.TryGetValue(commandName, out var lastTime))
                {
                    var elapsed = DateTime.Now - lastTime;
                    if (elapsed < _debounceInterval)
                    {
                        DebugLog.WriteLine($"[THROTTLER] Debounce: {commandName} ignorado ({elapsed.TotalMilliseconds:F0}ms desde último)");
                        return;
                    }
                }
                // Recorded before the queue-size check, so a command dropped for a full queue
                // still starts the 500 ms window for its name.
                _lastCommandByType[commandName] = DateTime.Now;
            }

            // Se fila está cheia, descartar o novo comando
            if (_commandQueue.Count >= _maxQueueSize)
            {
                DebugLog.WriteLine($"[THROTTLER] Fila cheia ({_commandQueue.Count}), descartando: {commandName}");
                return;
            }

            _commandQueue.Enqueue((command, commandName));
            DebugLog.WriteLine($"[THROTTLER] Comando enfileirado: {commandName} (fila: {_commandQueue.Count})");

            // Iniciar processamento se não estiver rodando
            if (!_isProcessing)
            {
                // Awaiting here covers draining the whole queue, including throttle delays, not
                // just this command.
                await ProcessQueueAsync();
            }
        }

        /// <summary>
        /// Enfileira comando e retorna imediatamente (fire and forget).
        /// </summary>
        public void EnqueueFireAndForget(Func<Task> command, string commandName = "Command")
        {
            // The task is discarded. Command exceptions are caught in the loop and reported
            // through OnCommandError instead.
            _ = EnqueueAsync(command, commandName);
        }

        private async Task ProcessQueueAsync()
        {
            if (_isProcessing) return;

            // A one-slot semaphore, so only one processing loop runs at a time.
            await _semaphore.WaitAsync();
            try
            {
                _isProcessing = true;

                while (_commandQueue.TryDequeue(out var item))
                {
                    try
                    {
                        // Garantir intervalo mínimo desde último comando
                        var elapsed = DateTime.Now - _lastCommandTime;
                        // Measured from the end of the last successful command. Example: one
                        // finishes at 10.0 s and the next is dequeued at 10.5 s, so it waits 2.0 s
                        // and starts at 12.5 s.
                        if (elapsed < _minInterval)
                        {
                            var delay = _minInterval - elapsed;
                            DebugLog.WriteLine($"[THROTTLER] Aguardando {delay.TotalMilliseconds:F0}ms (throttle)");
                            await Task.Delay(delay);
                        }

                        DebugLog.WriteLine($"[THROTTLER] Executando: {item.Name} (restam {_commandQueue.Count})");

                        var sw = Stopwatch.StartNew();
                        await item.Command();
                        sw.Stop();

                        DebugLog.WriteLine($"[THROTTLER] Concluído em {sw.ElapsedMilliseconds}ms");

                        // Set only on success. A failed command doesn't delay the next one.
                        _lastCommandTime = DateTime.Now;
                        // Raised on whatever thread continues the loop, not necessarily the UI
                        // thread.
                        OnCommandExecuted?.Invoke(item.Name);
                    }
                    catch (Exception ex)
                    {
                        DebugLog.WriteLine($"[THROTTLER] Erro em {item.Name}: {ex.Message}");
                        OnCommandError?.Invoke(ex);
                    }
                }
            }
            finally
            {
                // In finally so the loop can restart even if an OnCommandError handler throws.
                _isProcessing = false;
                _semaphore.Release();
            }

            // Comando enfileirado entre a última tentativa de retirada e a limpeza da flag
            if (!_commandQueue.IsEmpty)
            {
                await ProcessQueueAsync();
            }
        }

        /// <summary>
        /// Limpa a fila de comandos pendentes e histórico de debounce.
        /// </summary>
        public void Clear()
        {
            // Drops queued commands only. One already executing still finishes. Resetting debounce
            // lets the same name be sent immediately.
            while (_commandQueue.TryDequeue(out _)) { }
            lock (_lastCommandByType) { _lastCommandByType.Clear(); }
            DebugLog.WriteLine("[THROTTLER] Fila e histórico limpos");
        }
    }
}

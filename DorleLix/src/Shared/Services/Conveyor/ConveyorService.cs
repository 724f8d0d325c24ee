/*
 * Runs one marking job over objects seen by the tracker on a conveyor. ExecuteAsync waits for a
 * frame with an object the validator accepts, then stops the belt (or, without control, just waits
 * for it to stop). It then samples more frames until objects hold still, marks each one, and
 * updates the counters and MarkedIds. MarkedIds is shared state: it is passed to the validator so
 * objects already marked can be excluded. Every step is reported through OnStatusChanged.
 */
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services.Conveyor;

public class ConveyorService(
    IConveyorController conveyor,
    ITrackingProvider tracking,
    IMarkingExecutor marker,
    IObjectValidator validator,
    Func<int>? getInitialSettleDelayMs = null,
    Func<int>? getStabilizationTimeoutMs = null,
    Func<int>? getStableFrameCount = null,
    Func<double>? getMaxStableCentroidDriftPx = null)
{
    /// <summary>
    /// The settings are stored as delegates and read again at each use, so a change takes effect
    /// during a run. The defaults are a 100 ms settle delay, a 1600 ms stabilization timeout, 5
    /// stable frames and 3 px of centroid drift.
    /// </summary>
    private readonly Func<int> _getInitialSettleDelayMs = getInitialSettleDelayMs ?? (() => 100);
    private readonly Func<int> _getStabilizationTimeoutMs = getStabilizationTimeoutMs ?? (() => 1600);
    private readonly Func<int> _getStableFrameCount = getStableFrameCount ?? (() => 5);
    private readonly Func<double> _getMaxStableCentroidDriftPx = getMaxStableCentroidDriftPx ?? (() => 3d);

    public Action<ConveyorStatusUpdate>? OnStatusChanged { get; set; }

    public int CurrentId { get; set; }

    // contadores de execução: total já marcado e quantidade restante da execução.
    public int MarkedQuantity { get; private set; }
    public int QuantityToMark { get; private set; }
    /// <summary>
    /// In a counted run the total stays fixed, because each success moves one unit from
    /// QuantityToMark to MarkedQuantity: with quantity 10 and 3 marks, 3 + 7 = 10. In continuous
    /// mode QuantityToMark stays 0, so the total equals the marked count.
    /// </summary>
    public int TotalQuantity => MarkedQuantity + QuantityToMark;
    public bool IsContinuous { get; private set; }
    // Continua enquanto modo contínuo OU ainda restar quantidade a marcar na execução atual.
    private bool HasQuantityLeft => IsContinuous || QuantityToMark > 0;
    public double MinWidthMm { get; set; }
    public double MinHeightMm { get; set; }
    /// <summary>
    /// The last element is reported as the last marked id in every status update. ExecuteAsync
    /// clears the list at the start of each run.
    /// </summary>
    public List<int> MarkedIds { get; set; } = [];

    /// <summary>
    /// Limits how many ids continuous mode remembers, since that run has no quantity to bound the
    /// list.
    /// </summary>
    public const int ContinuousMarkedIdsWindow = 200;

    /// <summary>
    /// Each update carries the current counters, so listeners need not read the properties
    /// separately.
    /// </summary>
    private void NotifyStatus(string message, int? currentObjectId = null, int? lastMarkedId = null, TimeSpan? lastMarkDuration = null)
        => OnStatusChanged?.Invoke(new ConveyorStatusUpdate(message, currentObjectId, lastMarkedId, lastMarkDuration, MarkedQuantity, TotalQuantity, IsContinuous));

    // Progresso exibido nas mensagens de status: "(marcados/total)" em modo normal, "(marcado(s))" em modo contínuo.
    private string ProgressSuffix => IsContinuous ? $"({MarkedQuantity} marcado(s))" : $"({MarkedQuantity}/{TotalQuantity})";

    /// <summary>
    /// A null quantity means continuous mode, which stops only through cancellation. A quantity of
    /// 0 or less skips the loop but still runs the finally block.
    /// </summary>
    public async Task ExecuteAsync(int? quantity, CancellationToken ct = default)
    {
        IsContinuous = quantity == null;
        QuantityToMark = quantity ?? 0;
        MarkedQuantity = 0;
        MarkedIds.Clear();

        try
        {
            // Only a controlled conveyor is started; an uncontrolled one is only observed.
            if (conveyor.IsControlled)
            {
                NotifyStatus("Iniciando esteira...");
                await conveyor.StartAsync();
            }

            while (HasQuantityLeft && !ct.IsCancellationRequested)
            {
                NotifyStatus("Aguardando objeto na esteira...", null, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
                // A null result or a frame with no valid object leaves obj null, and the loop
                // waits again without touching the belt.
                var objects = await tracking.WaitForValidObjectAsync(ct);

                // filtro de objeto válido (ver IObjectValidator.IsValid).
                var obj = objects?.FirstOrDefault(o => validator.IsValid(o, MarkedIds));

                if (obj != null)
                {
                    // Objects without a UniqueId are shown as ID -1.
                    CurrentId = obj.UniqueId ?? -1;
                    NotifyStatus($"Objeto detectado: ID {CurrentId}", CurrentId, MarkedIds.Count > 0 ? MarkedIds[^1] : null);

                    if (conveyor.IsControlled)
                    {
                        NotifyStatus("Objeto(s) validado(s). Parando esteira...", CurrentId, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
                        await conveyor.StopAsync();
                    }
                    else
                    {
                        NotifyStatus("Objeto(s) validado(s). Aguardando parar...", CurrentId, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
                    }

                    // The frame that triggered detection was taken while the belt was moving, so
                    // marking waits for objects that have settled.
                    var stableObjects = await WaitForStableValidObjectsAsync(ct);
                    // The result is empty only if the settle delay was cancelled or no valid frame
                    // arrived during sampling. After a timeout, the last valid frame is still
                    // returned.
                    if (stableObjects.Count == 0)
                    {
                        if (conveyor.IsControlled)
                        {
                            NotifyStatus("Nenhum objeto válido após estabilização. Retomando esteira...", null, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
                            await conveyor.StartAsync();
                        }

                        // Skips marking and checks the loop conditions again before waiting for
                        // the next object.
                        continue;
                    }

                    foreach (var stableObject in stableObjects)
                    {
                        // Stops partway through a batch once the quota is reached: with one unit
                        // left and two stable objects, only the first is marked.
                        if (!HasQuantityLeft || ct.IsCancellationRequested) break;

                        CurrentId = stableObject.UniqueId ?? -1;
                        NotifyStatus($"Marcando objeto ID {CurrentId}...", CurrentId, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
                        // Wall-clock time around the marker call; it is shown in the completion
                        // message.
                        var markStartedAt = DateTime.UtcNow;
                        var markSucceeded = await marker.MarkNextAsync(stableObject);
                        var markDuration = DateTime.UtcNow - markStartedAt;

                        if (markSucceeded)
                        {
                            // An object without an id is counted but not remembered, so the
                            // validator cannot exclude it later.
                            if (stableObject.UniqueId != null)
                                RememberMarkedId(stableObject.UniqueId.Value);

                            MarkedQuantity++;
                            if (!IsContinuous) QuantityToMark--;

                            NotifyStatus(
                                $"Marcação concluída! ID {CurrentId} em {Common.FormatMarkDuration(markDuration)} {ProgressSuffix}",
                                CurrentId,
                                MarkedIds.Count > 0 ? MarkedIds[^1] : null,
                                markDuration);
                        }
                        else
                        {
                            // A failed mark leaves the counters and MarkedIds unchanged, so the
                            // same object can be selected again.
                            NotifyStatus("Falha na marcação. Continuando...", CurrentId, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
                        }
                    }

                    // The belt restarts only if work remains; otherwise the finally block stops
                    // it.
                    if (conveyor.IsControlled && HasQuantityLeft && !ct.IsCancellationRequested)
                    {
                        NotifyStatus("Retomando esteira...", null, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
                        await conveyor.StartAsync();
                    }
                }
            }
        }
        finally
        {
            // Runs on normal completion, on cancellation and on exception, so a controlled belt is
            // always left stopped before the final status.
            if (conveyor.IsControlled)
                await conveyor.StopAsync();

            NotifyStatus("Execução finalizada.", null, MarkedIds.Count > 0 ? MarkedIds[^1] : null);
        }
    }

    private void RememberMarkedId(int id)
    {
        MarkedIds.Add(id);

        // Continuous mode keeps only the newest 200 ids: at 201 entries, the oldest one is
        // removed.
        if (IsContinuous && MarkedIds.Count > ContinuousMarkedIdsWindow)
            MarkedIds.RemoveRange(0, MarkedIds.Count - ContinuousMarkedIdsWindow);
    }

    /// <summary>
    /// After the settle delay, samples frames until the deadline and keeps the last N sightings of
    /// each id. It returns as soon as any valid object in the current frame has N sightings whose
    /// centroid stayed within the drift limit. Sightings need not come from consecutive frames,
    /// because frames where an id is absent are skipped. On timeout or a null frame, it falls back
    /// to the last valid frame without a stability check.
    /// </summary>
    private async Task<List<TrackedObject>> WaitForStableValidObjectsAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(_getInitialSettleDelayMs(), ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled delay returns an empty list, which the caller treats as nothing to mark.
            return [];
        }

        var samplesById = new Dictionary<int, Queue<TrackedObject>>();
        var lastValidObjects = new List<TrackedObject>();
        // The deadline is measured from the end of the settle delay.
        var deadline = DateTime.UtcNow.AddMilliseconds(_getStabilizationTimeoutMs());

        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            var observedObjects = await tracking.WaitForValidObjectAsync(ct);
            if (observedObjects == null) break;

            var validObjects = observedObjects
                .Where(o => o.UniqueId != null && validator.IsValid(o, MarkedIds))
                .ToList();

            if (validObjects.Count == 0) continue;

            lastValidObjects = validObjects;
            foreach (var validObject in validObjects)
            {
                var id = validObject.UniqueId!.Value;
                if (!samplesById.TryGetValue(id, out var samples))
                {
                    samples = new Queue<TrackedObject>();
                    samplesById[id] = samples;
                }

                samples.Enqueue(validObject);
                // The window size is read on every pass, so lowering the setting trims existing
                // queues as well.
                while (samples.Count > _getStableFrameCount())
                    samples.Dequeue();
            }

            // Only objects in the current frame can be returned; ids that have vanished keep their
            // queues but are never chosen.
            var stableObjects = validObjects
                .Select(obj => BuildStableObject(obj, samplesById[obj.UniqueId!.Value]))
                .Where(obj => obj != null)
                .Cast<TrackedObject>()
                .ToList();

            if (stableObjects.Count > 0)
                return stableObjects;
        }

        return lastValidObjects;
    }

    private TrackedObject? BuildStableObject(TrackedObject latest, Queue<TrackedObject> samples)
    {
        var requiredSamples = _getStableFrameCount();
        if (samples.Count < requiredSamples) return null;

        // Estabiliza só se o CENTRÓIDE ficou parado na janela (o objeto parou na esteira).
        // Largura/altura não entram na estabilização; o critério de tamanho é o da seleção
        // (IObjectValidator), sobre a medida do latest.
        var centroidSamples = samples
            .Select(s => s.Centroid)
            .Where(p => p.X != null && p.Y != null)
            .ToList();
        // Samples missing a coordinate are dropped first, so with 5 required and one null
        // centroid, 4 remain and the object is not stable.
        if (centroidSamples.Count < requiredSamples) return null;

        var driftX = centroidSamples.Max(p => p.X!.Value) - centroidSamples.Min(p => p.X!.Value);
        var driftY = centroidSamples.Max(p => p.Y!.Value) - centroidSamples.Min(p => p.Y!.Value);
        // The drift is the diagonal of the box around all centroids: ranges of 2 and 2 give 2.83,
        // which passes at 3 px, while 3 and 1 give 3.16, which fails.
        if (Math.Sqrt(driftX * driftX + driftY * driftY) > _getMaxStableCentroidDriftPx()) return null;

        // Returns the newest sighting, not an average of the samples.
        return latest;
    }
}

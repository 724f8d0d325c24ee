using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Services;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI.Fody.Helpers;
using SkiaSharp;
using Svg;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DorleLix.Modules.Shared.Features.Svg
{
    /// <summary>
    /// Fachada que encapsula todas as operações relacionadas ao módulo SVG.
    /// Isola completamente esse módulo do resto da aplicação, de forma que apenas a
    /// fachada é exposta ao mundo externo.
    /// </summary>
    public partial class SvgModuleFacade : ReactiveUI.ReactiveObject
    {
        // ══════════════════════════════════════════════════════════════════════
        // ESTADO INTERNO
        // ══════════════════════════════════════════════════════════════════════

        private string _tempRootDirectory;
        /// <summary>
        /// The parity picks preview_a or preview_b. It changes only in ApplyPreviewResult, so the
        /// next write always targets the file the view is not currently showing, and SvgPreviewPath
        /// changes value each time, which raises its change notification.
        /// </summary>
        private int _svgPreviewVersion;
        private const int SyncDocumentElementThreshold = 1000;
        /// <summary>
        /// Guards the pending snapshot, the visibility map, the callbacks, the worker flag and the
        /// idle signal, which are always read and written together.
        /// </summary>
        private readonly object _syncGate = new();
        private string? _pendingSnapshot;
        private IReadOnlyDictionary<string, bool>? _pendingVisibilitySnapshot;
        private readonly List<Action> _pendingSyncCallbacks = new();
        private bool _syncWorkerRunning;
        /// <summary>
        /// Null means no background sync is in flight. It is created when the first background sync
        /// is queued and completed when the worker drains.
        /// </summary>
        private TaskCompletionSource<bool>? _idleSignal;
        private bool _hasUnsyncedLayerParameters;
        /// <summary>
        /// Frame-length pause used after each preparation progress update.
        /// </summary>
        private const int ProgressFrameDelayMs = 16;

        // ══════════════════════════════════════════════════════════════════════
        // PROPRIEDADES PÚBLICAS
        // ══════════════════════════════════════════════════════════════════════

        public IProgressService? ProgressService { get; set; }

        public int Id { get; private set; }

        [Reactive]
        public string Name { get; private set; }

        /// <summary>Diretório raiz de todos os arquivos temporários do projeto.</summary>
        public string BaseTempDirectory { get; private set; }

        [Reactive]
        public SvgFormatter.SvgFormatter Formatter { get; private set; }

        [Reactive]
        public double CanvasOffsetX { get; set; } = 0;

        [Reactive]
        public double CanvasOffsetY { get; set; } = 0;

        [Reactive]
        public double OriginalOffsetX { get; private set; }

        [Reactive]
        public double OriginalOffsetY { get; private set; }

        /// <summary>
        /// Estratégia de offset aplicada ao G-code após a conversão.
        /// </summary>
        public GcodeOffsetStrategy GcodeOffsetStrategy { get; set; } =
            GcodeOffsetStrategy.CenterBboxInCanvas;

        /// <summary>
        /// Elementos selecionados no Canvas 2D (objetos de topo do SVG) que devem
        /// participar da geração do G-code. Quando informado, todo objeto de topo
        /// que NÃO esteja neste conjunto tem seu ID incluído na lista de IDs ocultos
        /// usada ao montar o SVG de conversão.
        /// null = todos os elementos visíveis geram G-code.
        /// O conjunto contém as MESMAS referências SvgElement do Svg.SvgDocument do Formatter.
        /// </summary>
        public IReadOnlyCollection<global::Svg.SvgElement>? SelectedElementsForGeneration { get; set; }

        /// <summary>
        /// Dimensões da área do Canvas 2D, em milímetros, usadas para centralizar o BBox do
        /// G-code gerado na estratégia CenterBboxInCanvas.
        /// </summary>
        public double GcodeCanvasWidthMm { get; set; } = 0d;

        public double GcodeCanvasHeightMm { get; set; } = 0d;

        /// <summary>
        /// Ponto de centralização do G-code na estratégia CenterBboxInCanvas.
        /// true = centro do desenho na origem (0,0); false = centro do desenho no centro da área do Canvas.
        /// </summary>
        public bool GcodeCenterAtOrigin { get; set; } = true;

        /// <summary>
        /// Repassado ao conversor: define se a velocidade da camada é interpretada em mm/s.
        /// </summary>
        public bool UseMillimetersPerSecondForLayerSpeed { get; set; }

        /// <summary>Conversor de SVG para G-code usado na última conversão.</summary>
        public GCodeFromSVG GcodeConverter { get; private set; }

        public GCodeParser GcodeParser { get; private set; }

        public GCodePreview GcodePreview { get; private set; }

        public string Gcode { get; private set; }


        public string TempSvgPath { get; private set; }

        public string TempFormattedSvgPath { get; private set; }

        public string TempTransformedSvgPath { get; private set; }

        public string TempGcodePath { get; private set; }

        public string TempModifiedGcodePath { get; private set; }

        public string TempJsonPath { get; private set; }

        public string TempGcodePreviewPath { get; private set; }

        /// <summary>
        /// Caminho do arquivo SVG original.
        /// </summary>
        public string OriginalSvgPath { get; private set; }

        /// <summary>
        /// Caminho do SVG efetivo (camadas visíveis e elementos ocultos aplicados) usado na conversão.
        /// </summary>
        private string TempEffectiveSvgPath { get; set; }

        /// <summary>Caminho do arquivo SVG de preview atual.</summary>
        [Reactive]
        public string SvgPreviewPath { get; private set; }

        /// <summary>
        /// Percentual adicional usado pelo viewport do preview. O documento editável define a área exata
        /// de corte; somente o preview recebe esta margem para exibir o estado atual fora dela.
        /// </summary>
        [Reactive]
        public double PreviewOutsideMarginRatio { get; private set; }

        // ══════════════════════════════════════════════════════════════════════
        // FACTORY ASYNC
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>Cria a fachada de forma assíncrona, sem bloquear o thread principal.</summary>
        public static Task<SvgModuleFacade> CreateAsync(int id,
                                                        string svgPath,
                                                        MachineType machineType,
                                                        bool fitContentToArea = false)
            => Task.Run(() => new SvgModuleFacade(id, svgPath, machineType, fitContentToArea));

        /// <summary>
        /// The offsets are scaled only when content was shrunk, by the same factor. Example: factor
        /// 0.5 turns an offset of 40 mm into 20 mm. A factor of 1 or more leaves them unchanged.
        /// </summary>
        private void ScaleContentToCanvasArea(MachineType machineType)
        {
            var (width, height) = SvgCanvasArea.GetAreaMm(machineType);
            var factor = Formatter.ScaleContentToFitArea(width, height);
            if (factor < 1)
            {
                OriginalOffsetX *= factor;
                OriginalOffsetY *= factor;
            }
        }

        /// <summary>
        /// Ajusta o viewBox do documento à area fisica da maquina e salva o arquivo.
        /// Quando preserveDocumentPosition for true, a posicao do desenho e mantida.
        /// </summary>
        private void FitDocumentToCanvasArea(MachineType machineType,
                                             bool preserveDocumentPosition)
        {
            var (width, height) = SvgCanvasArea.GetAreaMm(machineType);
            Formatter.FitViewBoxToCanvasArea(width, height, preserveDocumentPosition);
            Formatter.SaveFile();
        }

        /// <summary>
        /// Permite que o canvas refaça o fit quando descobrir a área física da máquina depois
        /// de já ter aberto o SVG com uma área padrão.
        /// </summary>
        public void RefitCanvasArea(MachineType machineType)
        {
            FitDocumentToCanvasArea(machineType, ShouldPreserveDocumentPosition(machineType));
            RefreshPreviewSvgFile();
        }

        /// <summary>
        /// The drawing keeps its position only on Galvo machines with centring on open turned off.
        /// Every other case re-centres it.
        /// </summary>
        private static bool ShouldPreserveDocumentPosition(MachineType machineType)
            => machineType == MachineType.Galvo
               && !Globals.UserSettings.GalvoSettings.CentralizarSvgAoAbrir;

        /// <summary>
        /// MemberNotNull lets constructors that call this method pass nullable analysis for the
        /// listed members.
        /// </summary>
        [MemberNotNull(nameof(Name), nameof(BaseTempDirectory), nameof(TempSvgPath), nameof(TempFormattedSvgPath),
                       nameof(TempTransformedSvgPath), nameof(TempGcodePath), nameof(TempModifiedGcodePath),
                       nameof(TempJsonPath), nameof(TempGcodePreviewPath), nameof(Formatter), nameof(GcodeConverter),
                       nameof(GcodeParser), nameof(GcodePreview), nameof(Gcode))]
        private void InitializeObject()
        {
            // Temp files live under the Id, not the Name, so SetDisplayName never moves them.
            // _tempRootDirectory and OriginalSvgPath must be set before this call.
            BaseTempDirectory = Path.Combine(_tempRootDirectory, $"{Id}");
            Directory.CreateDirectory(BaseTempDirectory);
            // Nome = nome do arquivo original; o id continua no caminho dos arquivos temporarios.
            Name                 = NormalizeName(Path.GetFileNameWithoutExtension(OriginalSvgPath));
            TempSvgPath          = Path.Combine(BaseTempDirectory, _nomeSvgOriginal);
            TempFormattedSvgPath = Path.Combine(BaseTempDirectory, _nomeSvgFormatado);
            TempEffectiveSvgPath = Path.Combine(BaseTempDirectory, _nomeSvgEfetivo);
            TempTransformedSvgPath = Path.Combine(BaseTempDirectory, _nomeSvgTransformado);
            TempGcodePath        = Path.Combine(BaseTempDirectory, _nomeGcode);
            TempModifiedGcodePath = Path.Combine(BaseTempDirectory, _nomeGcodeModificado);
            TempJsonPath         = Path.Combine(BaseTempDirectory, _nomeProjetoJson);
            TempGcodePreviewPath = Path.Combine(BaseTempDirectory, _nomeGcodePreview);

            Formatter   = new SvgFormatter.SvgFormatter(TempFormattedSvgPath);
            GcodeConverter   = new GCodeFromSVG();
            GcodeParser  = new GCodeParser();
            GcodePreview = new GCodePreview();
            Gcode        = string.Empty;
            // Offsets are reset here, so callers restoring saved state must assign them after this
            // call.
            CanvasOffsetX = 0;
            CanvasOffsetY = 0;
            OriginalOffsetX = 0;
            OriginalOffsetY = 0;
            // The preview shows the formatted file until the first composed preview replaces it.
            SvgPreviewPath = TempFormattedSvgPath;
        }

        /// <summary>
        /// Recompõe o arquivo de preview de forma síncrona.
        /// Mantido síncrono porque outros pontos chamam antes de ler SvgPreviewPath.
        /// </summary>
        public void RefreshPreviewSvgFile()
        {
            // No source gives a null path, and SvgPreviewPath then keeps its previous value.
            var (newPath, expanded) = ComputePreviewFile();
            if (newPath != null)
                ApplyPreviewResult(newPath, expanded);
        }

        /// <summary>
        /// Escreve o arquivo de preview, alternando entre os arquivos A e B.
        /// Retorna null quando não existe source para compor.
        /// </summary>
        private (string? Path, bool Expanded) ComputePreviewFile(
            string? sourceXml = null,
            IReadOnlyDictionary<string, bool>? visibilityByLayerIdOverride = null)
        {
            // With an in-memory snapshot the formatted file does not need to exist.
            if (sourceXml == null && !File.Exists(TempFormattedSvgPath))
                return (null, false);

            // Example: version 0 writes preview_a.svg and ApplyPreviewResult makes it 1, so the
            // next call writes preview_b.svg.
            var targetPath = Path.Combine(
                BaseTempDirectory,
                _svgPreviewVersion % 2 == 0 ? _nomeSvgPreviewA : _nomeSvgPreviewB);

            bool expanded = WriteSvgWithTransientVisibility(
                targetPath: targetPath,
                applyLayerVisibility: true,
                expandViewportToOutsideArea: true,
                neutralizeSimulatedFaces: true,
                hiddenElementIds: null,
                sourceXml: sourceXml,
                visibilityByLayerIdOverride: visibilityByLayerIdOverride);

            return (targetPath, expanded);
        }

        private void ApplyPreviewResult(string targetPath, bool expanded)
        {
            // 2 matches ExpandViewportToOutsideArea, which adds twice the cut area's width and
            // height on each side. It is 0 when the viewBox could not be expanded or the fallback
            // copy was used.
            PreviewOutsideMarginRatio = expanded ? 2d : 0d;
            // Bumped only after a successful composition. After a failed pass the same target file
            // is overwritten next time.
            _svgPreviewVersion++;
            SvgPreviewPath = targetPath;
        }

        public static async Task WaitForAllPendingBackgroundSyncsAsync()
        {
            // ToArray copies the keys because workers remove themselves while this loop awaits. A
            // worker started after its facade was awaited here is not waited on.
            foreach (var facade in ActiveBackgroundWorkers.Keys.ToArray())
                await facade.WaitForPendingDocumentSyncAsync();
        }

        public void QueueBackgroundDocumentSync(Action? onCompleted = null)
        {
            // Once unloaded, nothing is written, but the callback is still invoked so callers
            // waiting on it are not left hanging.
            if (IsUnloaded)
            {
                onCompleted?.Invoke();
                return;
            }

            // Cleared before the sync happens. A MarkLayerParametersChanged during the sync sets
            // it again, so those changes are picked up by the next SyncUnsyncedChanges.
            _hasUnsyncedLayerParameters = false;

            bool needsWorkerStart;
            string snapshot;
            Dictionary<string, bool> visibilitySnapshot;

            lock (_syncGate)
            {
                needsWorkerStart = !_syncWorkerRunning;
            }

            // When a worker is already running, even a small document goes through it. An inline
            // write here could otherwise be overwritten by an older snapshot the worker is still
            // writing. Documents with fewer than SyncDocumentElementThreshold descendants are
            // synced on the calling thread.
            if (needsWorkerStart
                && Formatter.SvgDoc.Descendants().Count() < SyncDocumentElementThreshold)
            {
                // Inline path: the file write, the preview refresh and the callback all finish
                // before this method returns.
                Formatter.SyncDocumentToTempFile();
                RefreshPreviewSvgFile();
                onCompleted?.Invoke();
                return;
            }

            // Serialized on the caller's thread so the worker only handles a string and a copied
            // dictionary, never the live document.
            snapshot = Formatter.SerializeSnapshot();
            // Layer Ids are compared ignoring case, and two Ids that match this way make
            // ToDictionary throw. Layers with no Id are left out, so their groups show as visible
            // in the preview.
            visibilitySnapshot = Formatter.LayerParameters
                .Where(layer => !string.IsNullOrWhiteSpace(layer.Id))
                .ToDictionary(layer => layer.Id!, layer => layer.IsVisible,
                              StringComparer.OrdinalIgnoreCase);

            lock (_syncGate)
            {
                // Sobrescreve o snapshot pendente: apenas o último estado vale, mesmo que
                // o worker já esteja processando um snapshot mais antigo.
                _pendingSnapshot = snapshot;
                _pendingVisibilitySnapshot = visibilitySnapshot;
                // ??= keeps an existing signal while a worker runs, so every waiter shares one
                // task that completes when the queue drains. RunContinuationsAsynchronously stops
                // waiters' continuations from running inline inside TrySetResult in the worker.
                _idleSignal ??= new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                // Callbacks collect across coalesced snapshots. Each runs once, after the pass
                // that picks it up, even if that pass wrote a newer snapshot than the one it was
                // queued with.
                if (onCompleted != null)
                    _pendingSyncCallbacks.Add(onCompleted);

                // Re-checked under the lock because a worker may have finished between the first
                // check and here. Only the caller that flips the flag from false to true starts a
                // worker.
                needsWorkerStart = !_syncWorkerRunning;
                _syncWorkerRunning = true;
            }

            if (needsWorkerStart)
            {
                // Registered before the worker starts, so WaitForAllPendingBackgroundSyncsAsync
                // can see it. The byte value is unused and the dictionary serves as a concurrent
                // set.
                ActiveBackgroundWorkers[this] = 0;
                _ = RunBackgroundSyncWorkerAsync();
            }
        }

        /// <summary>
        /// True quando mudanças em LayerParameters ainda não foram escritas no arquivo temporário.
        /// </summary>
        public bool HasUnsyncedChanges => _hasUnsyncedLayerParameters;

        /// <summary>True apos MarkUnloaded; todas as escritas em temp saem cedo (no-op).</summary>
        public bool IsUnloaded { get; private set; }

        /// <summary>
        /// One-way: nothing here sets IsUnloaded back to false.
        /// </summary>
        internal void MarkUnloaded() => IsUnloaded = true;

        /// <summary>Marca LayerParameters como pendentes de sincronização.</summary>
        public void MarkLayerParametersChanged()
        {
            if (!IsUnloaded)
                _hasUnsyncedLayerParameters = true;
        }

        /// <summary>
        /// Enfileira a sincronização do documento quando há mudanças pendentes em LayerParameters.
        /// </summary>
        public void SyncUnsyncedChanges()
        {
            if(!_hasUnsyncedLayerParameters || IsUnloaded) return;
            QueueBackgroundDocumentSync(null);
        }

        /// <summary>
        /// Order matters: queue pending layer changes, wait until the worker is idle, then write
        /// the JSON.
        /// </summary>
        public async Task FlushAsync()
        {
            if(IsUnloaded) return;
            SyncUnsyncedChanges();
            await WaitForPendingDocumentSyncAsync();
            Save();
        }

        public Task WaitForPendingDocumentSyncAsync()
        {
            lock (_syncGate)
            {
                // The task covers only the worker running now. A sync queued after this call that
                // starts a new worker gets a new signal.
                return _idleSignal?.Task ?? Task.CompletedTask;
            }
        }

        /// <summary>
        /// Worker único por instância: processa o snapshot mais recente até a fila esvaziar,
        /// coalescendo edições rápidas (uma escrita por burst de mudanças).
        /// </summary>
        private async Task RunBackgroundSyncWorkerAsync()
        {
            while(true)
            {
                string snapshot;
                IReadOnlyDictionary<string, bool> visibilitySnapshot;
                List<Action> callbacks;

                lock (_syncGate)
                {
                    // Never null here: a worker starts only after a snapshot is stored, and it
                    // loops again only when _pendingSnapshot is non-null at the end of a pass.
                    snapshot = _pendingSnapshot!;
                    visibilitySnapshot = _pendingVisibilitySnapshot!;
                    // Copied before Clear because the same list instance is reused for the next
                    // batch.
                    callbacks = _pendingSyncCallbacks.Count > 0
                        ? new(_pendingSyncCallbacks)
                        : new();
                    _pendingSnapshot = null;
                    _pendingVisibilitySnapshot = null;
                    _pendingSyncCallbacks.Clear();
                }

                // A escrita do arquivo formatado e a composição do preview rodam fora do thread
                // principal; o caminho de preview continua alternando (A/B).
                string? targetPath = null;
                bool expanded = false;

                try
                {
                    // There is no ConfigureAwait(false), so ApplyPreviewResult resumes on the
                    // context that started the worker, and the reactive properties are set there.
                    await Task.Run(() =>
                    {
                        File.WriteAllText(
                            TempFormattedSvgPath,
                            snapshot,
                            Utf8NoBom);
                        (targetPath, expanded) = ComputePreviewFile(snapshot, visibilitySnapshot);
                    });

                    // If the write or the composition throws, the preview path and version stay as
                    // they were. The callbacks below still run.
                    if (targetPath != null)
                        ApplyPreviewResult(targetPath, expanded);
                }
                catch (Exception)
                {
                    // Falhas de IO são ignoradas; o próximo snapshot reescreve os arquivos.
                }

                foreach (var callback in callbacks)
                {
                    try
                    {
                        callback();
                    }
                    catch (Exception)
                    {
                        // Callback não pode abortar o processamento dos próximos.
                    }
                }

                lock (_syncGate)
                {
                    // The exit check runs under the same lock the queue uses. A snapshot queued
                    // during the last pass is either seen here, so the loop runs again, or it
                    // arrives after _syncWorkerRunning is false and starts a fresh worker. The
                    // idle signal is detached before TrySetResult so later waiters get the next
                    // signal, not this one.
                    if (_pendingSnapshot == null)
                    {
                        _syncWorkerRunning = false;
                        ActiveBackgroundWorkers.TryRemove(this, out _);
                        var signal = _idleSignal;
                        _idleSignal = null;
                        signal?.TrySetResult(true);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Always overwrites the same file, so each conversion replaces the previous effective SVG.
        /// </summary>
        private string BuildEffectiveSvgFile(IReadOnlyCollection<string>? hiddenElementIds = null)
        {
            WriteSvgWithTransientVisibility(
                targetPath: TempEffectiveSvgPath,
                applyLayerVisibility: true,
                expandViewportToOutsideArea: false,
                neutralizeSimulatedFaces: false,
                hiddenElementIds: hiddenElementIds);
            return TempEffectiveSvgPath;
        }

        /// <summary>
        /// Grava conversao_area.svg: o SVG formatado com os elementos informados ocultos
        /// (display:none), sem aplicar a visibilidade das camadas.
        /// Usado na estratégia GcodeOffsetStrategy.CenterBboxInCanvas.
        /// </summary>
        private string BuildAreaFilteredSvgFile(IReadOnlyCollection<string> hiddenElementIds)
        {
            // Layer visibility is not applied here. On this path, hidden layers are removed later
            // from the G-code by FilterGcodeToVisibleLayers.
            var targetPath = Path.Combine(BaseTempDirectory, _nomeSvgAreaFiltrada);
            WriteSvgWithTransientVisibility(
                targetPath: targetPath,
                applyLayerVisibility: false,
                expandViewportToOutsideArea: false,
                neutralizeSimulatedFaces: false,
                hiddenElementIds: hiddenElementIds);
            return targetPath;
        }

        /// <summary>
        /// Serializa o SVG editável em 'targetPath' aplicando, conforme os parâmetros, a visibilidade
        /// das camadas, os elementos marcados como ocultos, os IDs informados, a neutralização das
        /// faces simuladas e a ampliação da viewport do preview.
        /// Em caso de falha, copia o arquivo formatado sem alterações.
        /// </summary>
        /// <param name="sourceXml">Snapshot em memória usado no lugar do arquivo formatado.</param>
        private bool WriteSvgWithTransientVisibility(
            string targetPath,
            bool applyLayerVisibility = true,
            bool expandViewportToOutsideArea = false,
            bool neutralizeSimulatedFaces = false,
            IReadOnlyCollection<string>? hiddenElementIds = null,
            string? sourceXml = null,
            IReadOnlyDictionary<string, bool>? visibilityByLayerIdOverride = null)
        {
            try
            {
                // PreserveWhitespace on load and DisableFormatting on save keep text spacing from
                // changing between the source and the written copy.
                var document = sourceXml != null
                    ? XDocument.Parse(sourceXml, LoadOptions.PreserveWhitespace)
                    : XDocument.Load(TempFormattedSvgPath, LoadOptions.PreserveWhitespace);
                XNamespace inkscape = SvgLayerProperties.InkscapeNamespace;
                // Sem override, a visibilidade vem das LayerParameters atuais.
                var visibilityByLayerId = visibilityByLayerIdOverride
                    ?? Formatter.LayerParameters
                        .Where(layer => !string.IsNullOrWhiteSpace(layer.Id))
                        .ToDictionary(layer => layer.Id!, layer => layer.IsVisible,
                                      StringComparer.OrdinalIgnoreCase);

                // Only groups whose inkscape:groupmode equals the layer mode are treated as
                // layers. A layer with no id, or an id missing from the map, is shown. A shown
                // layer has every display declaration removed from it and its descendants,
                // including one that was in the source.
                if (applyLayerVisibility)
                    foreach (var layerElement in document.Descendants().Where(element =>
                        element.Name.LocalName == "g"
                        && string.Equals((string?)element.Attribute(inkscape + "groupmode"),
                                         SvgLayerProperties.LayerGroupMode,
                                         StringComparison.OrdinalIgnoreCase)))
                    {
                        var layerId = (string?)layerElement.Attribute("id");
                        var isVisible = true;
                        if (!string.IsNullOrWhiteSpace(layerId)
                            && visibilityByLayerId.TryGetValue(layerId, out var layerVisible))
                            isVisible = layerVisible;
                        ApplyDisplayNoneRecursively(layerElement, isVisible);
                    }

                // Elementos com inkscape:hidden=True ficam ocultos.
                foreach (var hiddenElement in document.Descendants().Where(element =>
                    (string?)element.Attribute(inkscape + "hidden") == bool.TrueString))
                    ApplyDisplayNoneRecursively(hiddenElement, false);

                // Applied last so these ids stay hidden whatever the layer and hidden-marker
                // passes set.
                if (hiddenElementIds != null && hiddenElementIds.Count > 0)
                    HideElementsById(document, hiddenElementIds);

                if (neutralizeSimulatedFaces)
                    SvgSimulatedFaceFilter.Apply(
                        document,
                        SvgFontFaces.RealFacesFor,
                        null);

                var expanded = expandViewportToOutsideArea
                               && ExpandViewportToOutsideArea(document);
                document.Save(
                    targetPath,
                    SaveOptions.DisableFormatting);
                return expanded;
            }
            catch
            {
                File.Copy(TempFormattedSvgPath, targetPath, true);
                return false;
            }
        }

        /// <summary>
        /// Oculta (display:none recursivo) os elementos cujo @id casar com a coleção informada.
        /// </summary>
        private static void HideElementsById(XDocument document, IReadOnlyCollection<string> elementIds)
        {
            // Ids are matched ignoring case. ToList collects the matches before any style
            // attribute changes.
            var ids = new HashSet<string>(elementIds, StringComparer.OrdinalIgnoreCase);
            foreach (var layerElement in document.Descendants().Where(element =>
                    {
                        var id = (string?)element.Attribute("id");
                        return id != null && ids.Contains(id);
                    }).ToList())
                ApplyDisplayNoneRecursively(layerElement, false);
        }

        /// <summary>
        /// Amplia a viewport do preview em duas vezes a largura/altura da área de corte para cada lado,
        /// escalando width/height na mesma proporção para preservar a escala do usuário.
        /// </summary>
        private static bool ExpandViewportToOutsideArea(XDocument document)
        {
            // Example: viewBox "0 0 100 50" gives deltas 200 and 100, so the new viewBox is "-200
            // -100 500 250". Width and height are both multiplied by 5, and that factor is always
            // 5 on each axis.
            var root = document.Root;
            if (root == null || !TryParseViewBox((string?)root.Attribute("viewBox"), out var viewBox))
                return false;

            var (minX, minY, width, height) = viewBox;
            if (width <= 0 || height <= 0) return false;

            var deltaX = width * 2;
            var deltaY = height * 2;
            if (deltaX <= 0 || deltaY <= 0) return false;

            root.SetAttributeValue("viewBox", string.Join(" ", new[]
            {
                minX - deltaX,
                minY - deltaY,
                width + deltaX * 2,
                height + deltaY * 2
            }.Select(value => value.ToString("0.######", CultureInfo.InvariantCulture))));
            ScaleLengthAttribute(root, "width", (width + deltaX * 2) / width);
            ScaleLengthAttribute(root, "height", (height + deltaY * 2) / height);
            return true;
        }

        private static bool TryParseViewBox(string? viewBox, out (double X, double Y, double Width, double Height) box)
        {
            box = default;
            if (string.IsNullOrWhiteSpace(viewBox)) return false;
            // The value must have exactly four numbers, separated by spaces, commas, tabs or
            // newlines. Invariant culture keeps a comma from being read as a decimal separator.
            var parts = viewBox.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4) return false;

            var values = new double[4];
            for (var i = 0; i < 4; i++)
                if (!double.TryParse(
                        parts[i],
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out values[i]))
                    return false;

            box = (values[0], values[1], values[2], values[3]);
            return true;
        }

        /// <summary>
        /// The number is the leading run of digits, '.', signs and 'e'/'E', and everything after it
        /// is kept as the unit. Example: "210mm" with factor 5 becomes "1050mm", and "100%" becomes
        /// "500%". A missing attribute or a value with no numeric prefix is left untouched.
        /// </summary>
        private static void ScaleLengthAttribute(XElement root, string attributeName, double factor)
        {
            var rawValue = ((string?)root.Attribute(attributeName))?.Trim();
            if (string.IsNullOrWhiteSpace(rawValue))
                return;

            var numberEnd = 0;
            while (numberEnd < rawValue.Length
                   && (char.IsDigit(rawValue[numberEnd])
                       || rawValue[numberEnd] == '.'
                       || rawValue[numberEnd] == '-'
                       || rawValue[numberEnd] == '+'
                       || rawValue[numberEnd] == 'e'
                       || rawValue[numberEnd] == 'E'))
                numberEnd++;

            var numberPart = rawValue[..numberEnd];
            var unitPart = rawValue[numberEnd..];
            if (!double.TryParse(
                    numberPart,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value))
                return;

            root.SetAttributeValue(
                attributeName,
                (value * factor).ToString("0.######", CultureInfo.InvariantCulture) + unitPart);
        }

        /// <summary>
        /// Aplica display:none recursivamente no elemento e em todos os seus descendentes.
        /// Quando isVisible=true, remove qualquer declaração display existente no atributo style.
        /// </summary>
        private static void ApplyDisplayNoneRecursively(XElement element, bool isVisible)
        {
            // Covers the element and every descendant, not only the top element.
            foreach (var current in element.DescendantsAndSelf())
            {
                SetStyleDeclaration(current, "display", isVisible ? null : "none");
            }
        }

        /// <summary>
        /// Drops every existing declaration of the property (name compared ignoring case) and any
        /// entry without a colon, then appends the new value at the end. The style attribute is
        /// removed when nothing is left. Example: "fill:red; display:inline" with "none" becomes
        /// "fill:red;display:none".
        /// </summary>
        private static void SetStyleDeclaration(XElement element, string propertyName, string? propertyValue)
        {
            const StringComparison comparison = StringComparison.OrdinalIgnoreCase;
            var declarations = new List<KeyValuePair<string, string>>();
            var styleAttribute = (string?)element.Attribute("style");

            if (!string.IsNullOrWhiteSpace(styleAttribute))
            {
                foreach (var declaration in styleAttribute.Split(
                             ';',
                             StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = declaration.Split(':', 2, StringSplitOptions.TrimEntries);
                    if (parts.Length != 2 || string.Equals(parts[0], propertyName, comparison))
                        continue;

                    declarations.Add(new(parts[0], parts[1]));
                }
            }

            if (!string.IsNullOrWhiteSpace(propertyValue))
                declarations.Add(new(propertyName, propertyValue));

            if (declarations.Count == 0)
            {
                element.SetAttributeValue("style", null);
                return;
            }

            element.SetAttributeValue(
                "style",
                string.Join(";", declarations.Select(kvp => $"{kvp.Key}:{kvp.Value}")));
        }

        // ══════════════════════════════════════════════════════════════════════
        // OPERAÇÕES DE ARQUIVO
        // ══════════════════════════════════════════════════════════════════════

        public static void ClearDirectory(string folderPath, bool deleteFolder = false)
        {
            // Subdirectories are emptied recursively and then removed. The folder itself is
            // removed only when deleteFolder is true.
            foreach (var file in Directory.GetFiles(folderPath)) DeleteFileWithRetry(file);
            foreach (var dir in Directory.GetDirectories(folderPath))
            {
                ClearDirectory(dir);
                DeleteDirectoryBestEffort(dir);
            }
            if (deleteFolder) DeleteDirectoryBestEffort(folderPath);
        }

        private static void DeleteDirectoryBestEffort(string path)
        {
            // Directory.Delete is not recursive here. A directory that still holds anything stays,
            // and the error is swallowed.
            try { Directory.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        internal static void DeleteFileBestEffort(string path) => DeleteFileWithRetry(path);

        /// <summary>
        /// Up to 20 attempts with 25 ms sleeps between them, blocking the calling thread for at
        /// most about 475 ms. After the last attempt the failure is ignored. Exceptions other than
        /// IO and access errors propagate.
        /// </summary>
        private static void DeleteFileWithRetry(string path)
        {
            const int maxAttempts = 20;
            const int waitMilliseconds = 25;

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try { File.Delete(path); return; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    if (attempt == maxAttempts)
                        break;
                    Thread.Sleep(waitMilliseconds);
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // OPERAÇÕES SVG → GCODE
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Converte o SVG em G-code de forma assíncrona.
        /// Usa um semáforo para evitar conversões paralelas do mesmo recurso,
        /// o que poderia corromper os arquivos temporários compartilhados.
        /// </summary>
        public async Task<string> ConvertSvgToGcode()
        {
            // Waits for the background sync so the formatted file on disk matches the document
            // before any derived SVG is built from it.
            await WaitForPendingDocumentSyncAsync();
            await ReportPreparationProgressAsync(
                2,
                "Preparando o desenho...");
            // Elementos fora da área de corte e elementos não selecionados ficam fora do G-code.
            var outsideAreaIds = ResolveElementIdsOutsideCanvasArea();
            var notSelectedIds = ResolveElementIdsNotSelected();
            IReadOnlyCollection<string> hiddenIds = notSelectedIds.Count == 0
                ? outsideAreaIds
                : outsideAreaIds.Union(notSelectedIds, StringComparer.OrdinalIgnoreCase)
                  .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The semaphore is static, so conversions from every facade in the process run one at
            // a time.
            await _conversionLock.WaitAsync();
            try
            {
                var converter = new GCodeFromSVG();
                GcodeConverter = converter;
                converter.UseMillimetersPerSecondForLayerSpeed
                    = UseMillimetersPerSecondForLayerSpeed;
                // If the conversion throws after this point, Gcode stays empty while gcode.g and
                // gcode_modificado.g keep their previous contents.
                Gcode = string.Empty;
                await ReportPreparationProgressAsync(5);

                // Seleciona o SVG de entrada: filtrado por área na estratégia
                // CenterBboxInCanvas ou efetivo (camadas visíveis + ocultos) nas demais.
                var inputSvgPath = GcodeOffsetStrategy == GcodeOffsetStrategy.CenterBboxInCanvas
                    ? (hiddenIds.Count > 0
                        ? BuildAreaFilteredSvgFile(hiddenIds)
                        : TempFormattedSvgPath)
                    : BuildEffectiveSvgFile(hiddenIds);
                var zeroOriginSvgPath = Path.Combine(
                    BaseTempDirectory,
                    _nomeSvgOrigemZero);
                // Copied first so that NormalizeViewBoxOriginInPlace never changes the input file.
                File.Copy(inputSvgPath, zeroOriginSvgPath, true);
                SvgTransforms.NormalizeViewBoxOriginInPlace(zeroOriginSvgPath);
                await ReportPreparationProgressAsync(
                    8,
                    "Preparando os objetos...");

                await SvgTransforms.SvgElementsToPath(
                    zeroOriginSvgPath,
                    TempTransformedSvgPath);

                if (!File.Exists(TempTransformedSvgPath))
                {
                    throw new Exception("Erro ao tentar converter texto em caminho.");
                }

                // Máquina sem suporte a cross-hatch (ex.: Ruida): remove os subcaminhos
                // hachurados do SVG transformado antes da conversão.
                if (!MachineFeatures.Instance.SupportsCrossHatch)
                {
                    SvgCrossHatchFilter.RemoveFromFile(TempTransformedSvgPath);
                }

                await ReportPreparationProgressAsync(
                    18,
                    DescribeConversionStage(18));
                // Detached in finally so the converter cannot report progress to this facade after
                // the conversion ends, even on failure.
                converter.ProgressSVGChanged += AtualizarBarraDeProgresso;
                try
                {
                    // Converte em G-code a partir do SVG preparado.
                    Gcode = await converter.convertFromFileAsync(TempTransformedSvgPath, GcodeParser);
                }
                finally
                {
                    converter.ProgressSVGChanged -= AtualizarBarraDeProgresso;
                }

                // G-code tal como gerado, anterior aos offsets.
                var gcodeAntesDoOffset = Gcode;
                // Na estratégia CenterBboxInCanvas, o G-code bruto serve de referência para o BBox.
                var gcodeCenterReference = GcodeOffsetStrategy == GcodeOffsetStrategy.CenterBboxInCanvas
                    ? gcodeAntesDoOffset
                    : string.Empty;

                if (GcodeOffsetStrategy == GcodeOffsetStrategy.CenterBboxInCanvas)
                {
                    gcodeAntesDoOffset = FilterGcodeToVisibleLayers(gcodeAntesDoOffset);
                }

                // G-code sem offset.
                File.WriteAllText(TempModifiedGcodePath, gcodeAntesDoOffset);

                // Aplica o offset da estratégia configurada
                Gcode = ApplyConfiguredOffsetToGcode(
                    gcodeAntesDoOffset,
                    gcodeCenterReference);
                File.WriteAllText(TempGcodePath, Gcode);
                return Gcode;
            }
            finally
            {
                _conversionLock.Release();
            }
        }

        /// <summary>
        /// Repete o G-code gerado em uma grade de blocos, reescrevendo o arquivo de G-code
        /// e, quando existir, o arquivo sem offset.
        /// </summary>
        public GCodeTileResult ReplicateGcodeAsTiles(int rows, int columns, double gapMm)
        {
            // Any failure returns before writing, and both grids are computed before either file
            // is written, so the two files never end up out of step.
            if(!File.Exists(TempGcodePath))
                return new(GCodeTileFailure.NoArtwork, string.Empty, new GCodeTileLayout(rows, columns, gapMm), 0, 0);

            var tiled = GCodeTiler.Tile(File.ReadAllText(TempGcodePath), rows, columns, gapMm);
            if(!tiled.Succeeded)
                return tiled;

            // O arquivo sem offset também recebe a grade, para manter os dois coerentes.
            string? tiledModified = null;
            if(File.Exists(TempModifiedGcodePath))
            {
                var tiledOffset = GCodeTiler.Tile(File.ReadAllText(TempModifiedGcodePath), rows, columns, gapMm);
                if(!tiledOffset.Succeeded) return tiledOffset;
                tiledModified = tiledOffset.Gcode;
            }

            File.WriteAllText(TempGcodePath, tiled.Gcode);
            if(tiledModified != null) File.WriteAllText(TempModifiedGcodePath, tiledModified);

            Gcode = tiled.Gcode;
            return tiled;
        }


        /// <summary>
        /// Resolve o conjunto de IDs dos elementos do SVG que estão fora da
        /// área de corte configurada no Canvas 2D.
        /// Elementos sem id ganham um ID sintético (objN) injetado no documento, e o
        /// documento é sincronizado com o arquivo temporário.
        /// Retorna vazio quando não há nada fora ou quando a resolução falha.
        /// </summary>
        private IReadOnlyCollection<string> ResolveElementIdsOutsideCanvasArea()
        {
            try
            {
                // On any failure the result is empty and the conversion goes ahead with these
                // elements included.
                if (Formatter?.SvgDoc == null)
                    return Array.Empty<string>();

                var outsideObjects = SvgCanvasAreaFilter.FindObjectsOutsideArea(
                    Formatter.SvgDoc,
                    Formatter.SvgPath);
                if (outsideObjects.Count == 0)
                    return Array.Empty<string>();

                var dirty = false;
                // The ids are written into the live document and then synced to the temp file. The
                // hiding step works on the XML of the formatted file, so an element without an id
                // there could not be matched.
                foreach (var element in outsideObjects.Where(element => string.IsNullOrWhiteSpace(element.ID)))
                {
                    element.ID = NextAvailableElementId(Formatter.SvgDoc);
                    dirty = true;
                }

                if (dirty)
                    Formatter.SyncDocumentToTempFile();

                return outsideObjects
                    .Select(element => element.ID)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Resolve os IDs dos objetos de topo do SVG que estão fora do
        /// conjunto de seleção informado em SelectedElementsForGeneration. Inverso do
        /// ResolveElementIdsOutsideCanvasArea: exclui o que NÃO foi selecionado.
        /// A comparação é feita por referência. Elementos sem ID ganham um objN
        /// injetado no documento, que é sincronizado com o arquivo temporário.
        /// Retorna vazio quando SelectedElementsForGeneration == null
        /// ou quando não há nada para ocultar.
        /// </summary>
        private IReadOnlyCollection<string> ResolveElementIdsNotSelected()
        {
            if (SelectedElementsForGeneration == null)
                return Array.Empty<string>();

            try
            {
                if (Formatter?.SvgDoc == null)
                    return Array.Empty<string>();

                // Matching uses SvgElement equality, so the set must hold the same instances as
                // Formatter.SvgDoc. An empty set hides every top-level object.
                var keep = new HashSet<SvgElement>(SelectedElementsForGeneration);
                var notSelected = SvgCanvasAreaFilter.EnumerateTopLevelObjects(Formatter.SvgDoc)
                    .Where(element => !keep.Contains(element)).ToList();

                if (notSelected.Count == 0)
                    return Array.Empty<string>();

                var dirty = false;
                foreach (var element in notSelected.Where(element => string.IsNullOrWhiteSpace(element.ID)))
                {
                    element.ID = NextAvailableElementId(Formatter.SvgDoc);
                    dirty = true;
                }
                if (dirty)
                    Formatter.SyncDocumentToTempFile();

                return notSelected
                    .Select(element => element.ID)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Linear probe from obj1. Example: with obj1 and obj2 taken it returns obj3.
        /// </summary>
        private static string NextAvailableElementId(SvgDocument document)
        {
            var number = 1;
            while (document.GetElementById($"obj{number}") != null) number++;
            return $"obj{number}";
        }

        /// <summary>
        /// Remove do G-code os blocos de camadas não visíveis no editor.
        /// Os blocos são identificados pelos cabeçalhos ";***** Nome Camada:", comparados
        /// com o Id e o Name de cada camada.
        /// </summary>
        private string FilterGcodeToVisibleLayers(string gcode)
        {
            try
            {
                // Without layers there is nothing to compare against, so the G-code is returned as
                // is.
                if (string.IsNullOrWhiteSpace(gcode) || Formatter?.LayerParameters == null || Formatter.LayerParameters.Count == 0)
                    return gcode;

                // Each layer is keyed by both its trimmed Id and its trimmed Name, ignoring case.
                // When one layer's Name equals another's Id, the later layer in the list wins.
                var statusById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var layer in Formatter.LayerParameters)
                {
                    if (!string.IsNullOrWhiteSpace(layer.Id))
                        statusById[layer.Id.Trim()] = layer.IsVisible;
                    if (!string.IsNullOrWhiteSpace(layer.Name))
                        statusById[layer.Name.Trim()] = layer.IsVisible;
                }

                // CRLF is normalized for splitting, but AppendLine writes Environment.NewLine, so
                // output line endings follow the platform.
                var lines = gcode.Replace("\r\n", "\n").Split('\n');
                var headerIndexes = lines
                    .Select((line, index) => new { line, index })
                    .Where(x => x.line.TrimStart().StartsWith(";***** Nome Camada:", StringComparison.Ordinal))
                    .Select(x => x.index)
                    .ToList();

                // Sem cabeçalhos de camada não há como aplicar o filtro com segurança.
                if (headerIndexes.Count == 0)
                    return gcode;

                var builder = new StringBuilder(gcode.Length);
                // Lines before the first layer header are always kept.
                for (var i = 0; i < headerIndexes[0]; i++)
                {
                    if (i < lines.Length)
                        builder.AppendLine(lines[i]);
                }

                for (var i = 0; i < headerIndexes.Count; i++)
                {
                    var start = headerIndexes[i];
                    // A block runs to the next header or to the end of the text. Lines after the
                    // last header belong to the last layer and are dropped with it when that layer
                    // is hidden.
                    var end = i + 1 < headerIndexes.Count ? headerIndexes[i + 1] : lines.Length;

                    var rawId = ExtractLayerIdFromHeader(lines[start]);
                    var isVisible = true;
                    // A header whose name matches no layer keeps its block.
                    if (!string.IsNullOrWhiteSpace(rawId) && statusById.TryGetValue(rawId, out var visible))
                        isVisible = visible;

                    if (!isVisible)
                        continue;

                    for (var lineIndex = start; lineIndex < end; lineIndex++)
                        builder.AppendLine(lines[lineIndex]);
                }

                return builder.ToString();
            }
            catch
            {
                return gcode;
            }
        }

        private static string ExtractLayerIdFromHeader(string line)
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith(";***** Nome Camada:", StringComparison.Ordinal))
                return string.Empty;

            // Example: ";***** Nome Camada: Camada1 *****" yields "Camada1".
            return trimmed[";***** Nome Camada:".Length..].Trim().Trim('*').Trim();
        }

        /// <summary>
        /// Aplica offset X/Y a todas as coordenadas X e do eixo vertical no G-code.
        /// Recebe o G-code inteiro (em memória) e retorna o deslocado.
        /// </summary>
        internal static string ApplyCanvasOffsetToGcode(string gcode, double offsetX, double offsetY)
        {
            // Input without code, or offsets under 1e-6 on both axes, is returned unchanged,
            // original line endings included. Otherwise every line is rewritten with AppendLine.
            if (string.IsNullOrWhiteSpace(gcode))
                return gcode;

            // Nada a fazer quando o offset é zero
            if (Math.Abs(offsetX) < 1e-6 && Math.Abs(offsetY) < 1e-6)
                return gcode;

            var xOffsetRegex = XCoordinateRegex;
            var verticalAxis = GetVerticalAxis();
            var verticalOffsetRegex = VerticalCoordinateRegex();

            using var reader = new StringReader(gcode);
            var builder = new StringBuilder(gcode.Length + 256);

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(";"))
                {
                    builder.AppendLine(line);
                    continue;
                }

                var modifiedLine = line;

                // Aplica offset X
                modifiedLine = xOffsetRegex.Replace(modifiedLine, match =>
                {
                    // Every X value is rewritten with three decimals. Example: X10.5 with offsetX
                    // 2 becomes X12.500.
                    var xValue = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    var newX = xValue + offsetX;
                    return $"X{newX.ToString("F3", CultureInfo.InvariantCulture)}";
                });

                // Aplica o offset Y no eixo vertical configurado (Y, Z ou A)
                modifiedLine = verticalOffsetRegex.Replace(modifiedLine, match =>
                {
                    // The vertical letter comes from Globals, so with 'A' configured the A values
                    // are the ones shifted by offsetY.
                    var verticalValue = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    var newVertical = verticalValue + offsetY;
                    return $"{verticalAxis}{newVertical.ToString("F3", CultureInfo.InvariantCulture)}";
                });

                builder.AppendLine(modifiedLine);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Aplica o offset do G-code de acordo com a strategy configurada.
        /// </summary>
        internal string ApplyConfiguredOffsetToGcode(
            string gcode,
            string? centerReferenceGcode = null)
        {
            // Any strategy not listed returns the G-code unchanged.
            return GcodeOffsetStrategy switch
            {
                GcodeOffsetStrategy.None                  => gcode,
                GcodeOffsetStrategy.Manual                => ApplyCanvasOffsetToGcode(gcode, CanvasOffsetX, CanvasOffsetY),
                GcodeOffsetStrategy.CenterBboxInCanvas    => ApplyReferenceBboxCenteringToGcode(
                                                                gcode,
                                                                centerReferenceGcode,
                                                                GcodeCanvasWidthMm,
                                                                GcodeCanvasHeightMm,
                                                                GcodeCenterAtOrigin),
                GcodeOffsetStrategy.ObjectOrigin          => GCodeObjectOriginNormalizer.Normalize(gcode),
                _                                         => gcode
            };
        }

        /// <summary>
        /// Desloca o G-code para que o centro do desenho, medido no BBox de referência,
        /// termine no ponto de centralização. Se a referência não tiver limites legíveis,
        /// usa o BBox do próprio G-code.
        /// </summary>
        internal static string ApplyReferenceBboxCenteringToGcode(
            string gcode,
            string? centerReferenceGcode,
            double canvasWidthMm,
            double canvasHeightMm,
            bool centerAtOrigin)
        {
            if (string.IsNullOrWhiteSpace(gcode))
                return gcode;

            // If the reference has no drawing moves, centering falls back to the box of the G-code
            // being shifted.
            if (string.IsNullOrWhiteSpace(centerReferenceGcode)
                || !TryGetGcodeBounds(centerReferenceGcode, out var minX, out var maxX, out var minY, out var maxY))
            {
                return ApplyBboxCenteringToGcode(gcode, canvasWidthMm, canvasHeightMm, centerAtOrigin);
            }

            // Example: reference box X 10..50 and Y 20..40 gives centre (30, 30). With
            // centerAtOrigin the offset is (-30, -30). Otherwise, on a 200 x 100 canvas, the
            // target is (100, 50) and the offset is (70, 20).
            var okCenterX = (minX + maxX) / 2d;
            var okCenterY = (minY + maxY) / 2d;
            var canvasCenterX = centerAtOrigin ? 0d : canvasWidthMm / 2d;
            var canvasCenterY = centerAtOrigin ? 0d : canvasHeightMm / 2d;

            var offsetX = canvasCenterX - okCenterX;
            var offsetY = canvasCenterY - okCenterY;

            return ApplyCanvasOffsetToGcode(gcode, offsetX, offsetY);
        }

        /// <summary>
        /// Desloca o G-code para posicionar em um canvas.
        /// </summary>
        internal static string ApplyBboxCenteringToGcode(
            string gcode,
            double canvasWidthMm,
            double canvasHeightMm,
            bool centerAtOrigin)
        {
            if (string.IsNullOrWhiteSpace(gcode))
                return gcode;

            // Descobre o Bounding Box (menor X,maior X,menor Y,maior Y)
            if (!TryGetGcodeBounds(gcode, out var minX, out var maxX, out var minY, out var maxY))
                return gcode;

            // Ponto Médio entre esses dois valores.
            var okCenterX = (minX + maxX) / 2;
            var okCenterY = (minY + maxY) / 2;

            // Se o centro estiver na origem, o alvo é (0),
            // caso contrário é (Área / 2) para cair no centro da área.
            var canvasCenterX = centerAtOrigin ? 0d : canvasWidthMm / 2;
            var canvasCenterY = centerAtOrigin ? 0d : canvasHeightMm / 2;

            var offsetX = canvasCenterX - okCenterX;
            var offsetY = canvasCenterY - okCenterY;

            return ApplyCanvasOffsetToGcode(gcode, offsetX, offsetY);
        }

        /// <summary>
        /// Descobre o retângulo mínimo que engloba os limites de onde o G-code está desenhando algo.
        /// </summary>
        internal static bool TryGetGcodeBounds(string gcode, out double minX, out double maxX, out double minY, out double maxY)
        {
            // These sentinels are left in place when nothing is found, so callers must check the
            // return value.
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;

            var xRegex = XCoordinateRegex;
            var verticalRegex = VerticalCoordinateRegex();
            var sRegex = SValueRegex;
            var found = false;

            var currentX = 0.0;
            var currentY = 0.0;
            var currentS = 0.0;
            var laserOn = false;
            // Scans the whole text, comment lines included. If any S above 1e-6 appears, the
            // current S decides whether a move emits. Otherwise the M3/M4/M5 state decides.
            var hasPower = sRegex.Matches(gcode)
                                .Select(match => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
                                .Any(value => value > 1e-6);

            using var reader = new StringReader(gcode);

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(";"))
                    continue;

                // Ignora comentários inline (campo ;)
                var cleanLine = line;
                var commentIndex = cleanLine.IndexOf(';');
                if (commentIndex >= 0)
                    cleanLine = cleanLine.Substring(0, commentIndex);

                // Upper-cased so that lower-case words like g1 or m3 also match.
                cleanLine = cleanLine.Trim().ToUpperInvariant();
                if (cleanLine.Length == 0)
                    continue;

                // Acompanha o estado de S e do laser (M3/M4 liga, M5 desliga)
                if (cleanLine.Contains("M5")) laserOn = false;
                if (cleanLine.Contains("M3") || cleanLine.Contains("M4")) laserOn = true;
                var sMatch = sRegex.Match(cleanLine);
                if (sMatch.Success) currentS = double.Parse(sMatch.Groups[1].Value, CultureInfo.InvariantCulture);

                // Coordinates are modal: an axis missing from a line keeps its last value,
                // starting from 0.
                var xMatch = xRegex.Match(cleanLine);
                var verticalMatch = verticalRegex.Match(cleanLine);

                if (xMatch.Success || verticalMatch.Success)
                {
                    if (xMatch.Success)
                        currentX = double.Parse(xMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (verticalMatch.Success)
                        currentY = double.Parse(verticalMatch.Groups[1].Value, CultureInfo.InvariantCulture);

                    var isG0 = cleanLine.Contains("G0") && !cleanLine.Contains("G01") && !cleanLine.Contains("G02") && !cleanLine.Contains("G03");

                    // Ignora G0 e movimentos sem emissão: com potência no G-code vale S > 0,
                    // sem potência vale o estado do laser.
                    if (!(hasPower ? currentS > 1e-6 : laserOn) || isG0)
                        continue;

                    // Only the end point of each emitting move enters the box.
                    minX = Math.Min(minX, currentX);
                    maxX = Math.Max(maxX, currentX);
                    minY = Math.Min(minY, currentY);
                    maxY = Math.Max(maxY, currentY);
                    found = true;
                }
            }

            return found;
        }

        private static char GetVerticalAxis() => Globals.VerticalAxisLetter;

        private static Regex VerticalCoordinateRegex() => GetVerticalAxis() switch
        {
            'A' => ACoordinateRegex,
            'Z' => ZCoordinateRegex,
            _ => YCoordinateRegex
        };

        /// <summary>
        /// Calcula o offset absoluto do conteúdo SVG em relação à folha,
        /// em mm, considerando transformações de origem e escala do documento.
        /// </summary>
        private static (double OffsetX, double OffsetY) TryComputeOriginalOffsetMm(string svgPath)
        {
            // Any failure, or a document with no visual bounds, gives an offset of (0, 0).
            try
            {
                using var stream = File.OpenRead(svgPath);
                var document = SvgDocument.Open<SvgDocument>(stream);

                if (!SvgFormatterHelpers.TryGetVisualBounds(document, out var bounds))
                    return (0, 0);

                // Sizes are clamped to at least 1 so a zero-width or zero-height drawing still
                // gives a usable unit scale.
                var boundsWidth = Math.Max(bounds.Width, 1);
                var boundsHeight = Math.Max(bounds.Height, 1);
                var unitType = SvgFormatterHelpers.ResolveDocumentUnitType(document, svgPath);

                var unitScaleX = SvgFormatterHelpers.ResolveUserUnitScale(
                    document.Width,
                    document.ViewBox.Width,
                    boundsWidth,
                    unitType
                );

                var unitScaleY = SvgFormatterHelpers.ResolveUserUnitScale(
                    document.Height,
                    document.ViewBox.Height,
                    boundsHeight,
                    unitType
                );

                var xUserUnits = bounds.Left * unitScaleX;
                var yUserUnits = bounds.Top * unitScaleY;

                var offsetX = ConvertToMillimeters(xUserUnits, unitType);
                var offsetY = ConvertToMillimeters(yUserUnits, unitType);

                return (offsetX, offsetY);
            }
            catch (Exception)
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// 25.4 mm per inch. Point is 25.4/72, pica 25.4/6, and pixel, user and none use 25.4/96
        /// for 96 px per inch. Example: 100 px gives 26.458 mm. Any other unit type is returned
        /// unchanged.
        /// </summary>
        private static double ConvertToMillimeters(float value, SvgUnitType unitType)
        {
            return unitType switch
            {
                SvgUnitType.Millimeter => value,
                SvgUnitType.Centimeter => value * 10.0,
                SvgUnitType.Inch => value * 25.4,
                SvgUnitType.Point => value * 0.35277777777777775,
                SvgUnitType.Pica => value * 4.233333333333333,
                SvgUnitType.Pixel => value * 0.26458333333333334,
                SvgUnitType.User => value * 0.26458333333333334,
                SvgUnitType.None => value * 0.26458333333333334,
                _ => value
            };
        }

        // ══════════════════════════════════════════════════════════════════════
        // PROGRESSO E PREVIEW
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Repassa o progresso da conversão para a tela, com a mensagem do estágio correspondente.
        /// </summary>
        private void AtualizarBarraDeProgresso(int progresso)
        {
            ProgressService?.UpdateProgress(progresso, DescribeConversionStage(progresso));
        }

        /// <summary>
        /// Ranges: below 30, 30 to 59, 60 to 79, and 80 or more. Example: 18 maps to the first
        /// message, and negative values do too.
        /// </summary>
        internal static string DescribeConversionStage(int progresso) => progresso switch
        {
            < 30 => "Lendo o desenho...",
            < 60 => "Convertendo os caminhos...",
            < 80 => "Gerando as camadas...",
            _ => "Finalizando o G-code..."
        };

        private async Task ReportPreparationProgressAsync(int progresso, string? mensagem = null)
        {
            ProgressService?.UpdateProgress(progresso, mensagem);
            // Sixteen milliseconds is about one frame at 60 Hz. The delay lets the UI draw the
            // update before the next blocking step, and ConfigureAwait(true) resumes on the
            // captured context.
            await Task.Delay(ProgressFrameDelayMs).ConfigureAwait(true);
        }

        // ══════════════════════════════════════════════════════════════════════
        // PREVIEW DO GCODE
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Gera o bitmap de preview visual a partir do G-code.
        /// Se um caminho customizado com o G-code for fornecido,
        /// ele é utilizado em vez do G-code na memória
        /// </summary>
        /// <param name="customGcodePath">Opcional caminho para o G-code a ser usado no preview</param>
        /// <returns>O bitmap do preview ou nulo se não houver G-code disponível.</returns>
        public SKBitmap? GenerateGcodePreview(string? customGcodePath = null)
        {
            // The custom file is used only when the path is non-empty and the file exists.
            // Otherwise the in-memory G-code is used without any notice.
            var gcodeToUse = !string.IsNullOrEmpty(customGcodePath) && File.Exists(customGcodePath)
                ? File.ReadAllText(customGcodePath)
                : Gcode;

            if (string.IsNullOrWhiteSpace(gcodeToUse)) return null;

            var lines = GcodeParser.Parse(gcodeToUse);

            GcodePreview.DrawMovement = false;
            var bitmap = GcodePreview.GenerateBitmap(lines);
            // Every call also overwrites the PNG in the module's temp directory.
            GcodePreview.SaveBitmapToFile(TempGcodePreviewPath);

            return bitmap;
        }

        /// <summary>
        /// Copia um arquivo de origem para um destino, sobrescrevendo caso já exista.
        /// </summary>
        /// <param name="inputFilePath">Caminho do arquivo de origem</param>
        /// <param name="outputFilePath">Caminho de destino</param>
        private void CopyFile(string inputFilePath, string outputFilePath)
        {
            try
            {
                File.Delete(outputFilePath);
                File.Copy(inputFilePath, outputFilePath);
            }
            catch (Exception)
            {
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // SERIALIZAÇÃO / DESSERIALIZAÇÃO
        // ══════════════════════════════════════════════════════════════════════

        public SvgModuleData GetSvgModuleData()
        {
            // Only these fields are persisted. Gcode and the temp paths are not, since the paths
            // derive from the temp root and the Id.
            return new SvgModuleData
            {
                Id = Id,
                Name = Name,
                OriginalSvgPath = OriginalSvgPath,
                TempRootDirectory = _tempRootDirectory,
                GcodePreview = GcodePreview,
                CanvasOffsetX = CanvasOffsetX,
                CanvasOffsetY = CanvasOffsetY,
                OriginalOffsetX = OriginalOffsetX,
                OriginalOffsetY = OriginalOffsetY,
            };
        }

        /// <summary>
        /// Atualiza o nome amigável do módulo. Não toca nos diretórios temporários,
        /// que continuam identificados pelo ID. Nomes vazios são descartados.
        /// </summary>
        public void SetDisplayName(string? displayName)
        {
            // Blank names are ignored and the current Name is kept.
            if (string.IsNullOrWhiteSpace(displayName)) return;
            Name = NormalizeName(displayName);
        }

        /// <summary>
        /// Normaliza um nome de arquivo para uso em UI/serialização JSON:
        /// remove acentos, troca caracteres fora de letras/dígitos ASCII/hífen/underscore
        /// por underscore, colapsa sequências e limita a 60 caracteres.
        /// </summary>
        private static string NormalizeName(string rawName)
        {
            // Example: "Logo Café (v2)" becomes "Logo_Cafe_v2". The accent is removed, each run of
            // other characters becomes one underscore, and edge underscores are trimmed.
            // Characters with no decomposition become underscores.
            if (string.IsNullOrWhiteSpace(rawName)) return "arquivo";

            // Remove diacríticos (Latin-1 / acentos) para evitar multiplos underscores
            var normalized = rawName.Trim().Normalize(NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                    == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;
                builder.Append(ch);
            }

            var sb = System.Text.RegularExpressions.Regex.Replace(
                builder.ToString().Normalize(NormalizationForm.FormC),
                @"[^A-Za-z0-9\-_]+",
                "_");

            sb = System.Text.RegularExpressions.Regex.Replace(sb, @"_{2,}", "_").Trim('_');

            if (string.IsNullOrEmpty(sb)) return "arquivo";
            // Cut to 60 characters, then trailing underscores left by the cut are removed.
            if (sb.Length > 60) sb = sb[..60].TrimEnd('_');
            return string.IsNullOrEmpty(sb) ? "arquivo" : sb;
        }

        /// <summary>
        /// Salva os dados do módulo como JSON no diretório temporário do módulo.
        /// </summary>
        public void Save()
        {
            if (IsUnloaded) return;
            try
            {
                var data = GetSvgModuleData();
                // Preserve writes $id/$ref metadata, so Load must read with the same handler. Any
                // error leaves the previous JSON in place.
                var options = new JsonSerializerOptions
                {
                    ReferenceHandler = ReferenceHandler.Preserve,
                    WriteIndented = true
                };

                var json = JsonSerializer.Serialize(data, options);
                File.WriteAllText(TempJsonPath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Carrega um módulo a partir de um JSON previamente salvo.
        /// Retorna nulo se ocorrer qualquer erro durante o carregamento.
        /// </summary>
        public static SvgModuleFacade? Load(string folder)
        {
            try
            {
                // Any read or parse error, or JSON that deserializes to null, returns null.
                var json = File.ReadAllText(Path.Combine(folder, _nomeProjetoJson));

                var options = new JsonSerializerOptions
                {
                    ReferenceHandler = ReferenceHandler.Preserve
                };

                var data = JsonSerializer.Deserialize<SvgModuleData>(json, options);
                if (data == null) return null;

                return new SvgModuleFacade(data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // CONSTANTES DE NOMES DOS ARQUIVOS TEMPORÁRIOS
        // ══════════════════════════════════════════════════════════════════════

        private static string _nomeSvgOriginal = "original.svg";
        private static string _nomeSvgFormatado = "formatado.svg";
        private static string _nomeSvgEfetivo = "formatado_efetivo.svg";
        private static string _nomeSvgTransformado = "transformado.svg";
        private static string _nomeSvgOrigemZero = "conversao_origem_zero.svg";
        private static string _nomeSvgAreaFiltrada = "conversao_area.svg";
        private static string _nomeSvgPreviewA = "preview_a.svg";
        private static string _nomeSvgPreviewB = "preview_b.svg";
        private static string _nomeGcode = "gcode.g";
        private static string _nomeGcodeModificado = "gcode_modificado.g";
        private static string _nomeProjetoJson = "projeto.json";
        private static string _nomeGcodePreview = "gcode_preview.png";
        /// <summary>
        /// Used as a concurrent set of facades whose background worker is running.
        /// </summary>
        private static readonly ConcurrentDictionary<SvgModuleFacade, byte> ActiveBackgroundWorkers = new();
        /// <summary>
        /// Snapshots are written without a byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new(false);

        /// <summary>Garante que apenas uma conversão de G-code aconteça por vez, evitando sobreposição de arquivos temporários.</summary>
        private static readonly SemaphoreSlim _conversionLock = new(1, 1);

        /// <summary>
        /// Each pattern takes an optional sign, optional integer digits, an optional point and
        /// required digits. Example: "X-.5" reads -0.5, and in "X10." only 10 is taken. Exponents
        /// are not matched.
        /// </summary>
        private static readonly Regex XCoordinateRegex = new("X([-+]?[0-9]*\\.?[0-9]+)", RegexOptions.Compiled);
        private static readonly Regex SValueRegex = new("S([-+]?[0-9]*\\.?[0-9]+)", RegexOptions.Compiled);
        private static readonly Regex YCoordinateRegex = new("Y([-+]?[0-9]*\\.?[0-9]+)", RegexOptions.Compiled);
        private static readonly Regex ZCoordinateRegex = new("Z([-+]?[0-9]*\\.?[0-9]+)", RegexOptions.Compiled);
        private static readonly Regex ACoordinateRegex = new("A([-+]?[0-9]*\\.?[0-9]+)", RegexOptions.Compiled);
    }
}

/*
 * Backs a dialog that edits a fill draft for one SVG workspace layer and shows a thresholded
 * raster preview of it. The constructor wires three commands: confirm calls Draft.Apply and raises
 * CloseRequested, cancel only raises CloseRequested, and clear calls Draft.Clear. Changes to the
 * draft's preview inputs are throttled and rerun RegeneratePreviewAsync. That method waits for the
 * facade's pending document sync, rasterizes the temp formatted SVG inside Task.Run and publishes
 * the PNG as PreviewImage. A generation counter lets only the newest run update the preview and
 * the busy flag.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using SkiaSharp;
using DorleLix.Modules.Shared.ViewModels;
namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

/// <summary>
/// Diálogo de preenchimento de camada. A prévia aplica threshold sobre o SVG rasterizado
/// no DPI efetivo da camada.
/// </summary>
public sealed class SvgLayerFillDialogViewModel : ViewModelBase, IDisposable
{
    private readonly CompositeDisposable _subscriptions = new();
    private readonly SvgModuleFacade _svg;
    /// <summary>
    /// Incremented at the start of every preview run; each run compares its captured value with it
    /// after every await, so results of a superseded run are dropped.
    /// </summary>
    private int _generation;

    public FillLayerDraft Draft { get; }

    public string Title => $"Preenchimento · camada {Draft.SourceLayer.DisplayLabel}";

    [Reactive] public Bitmap? PreviewImage { get; private set; }
    [Reactive] public bool IsBusy { get; private set; }
    [Reactive] public bool ShowEmptyWarning { get; private set; }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearCommand { get; }
    public event Action? CloseRequested;

    public SvgLayerFillDialogViewModel(SvgWorkspaceLayer layer, SvgModuleFacade svg)
    {
        _svg = svg;
        Draft = new FillLayerDraft(layer);
        ConfirmCommand = ReactiveCommand.Create(Confirm);
        CancelCommand = ReactiveCommand.Create(() => CloseRequested?.Invoke());
        ClearCommand = ReactiveCommand.Create(Draft.Clear);
        // Throttle waits until the inputs stay unchanged for 200 ms, so a burst of edits yields
        // one render, which is moved to the main thread scheduler before the async handler starts.
        Draft.PreviewInputsChanged
            .Throttle(TimeSpan.FromMilliseconds(200), RxApp.TaskpoolScheduler)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(async _ => await RegeneratePreviewAsync())
            .DisposeWith(_subscriptions);
        // Renders the first preview at once, without waiting for an input change; the task is not
        // awaited.
        _ = RegeneratePreviewAsync();
    }

    private void Confirm()
    {
        Draft.Apply();
        CloseRequested?.Invoke();
    }

    private async Task RegeneratePreviewAsync()
    {
        int generation = ++_generation;
        string layerId = Draft.SourceLayer.LayerParameters.Id;
        // With no layer id there is nothing to render, so the warning is shown and IsBusy is never
        // set for this run.
        if (string.IsNullOrEmpty(layerId))
        {
            ShowEmptyWarning = true;
            PreviewImage = null;
            return;
        }

        // Inputs are captured before any await, so the run renders the values current when it
        // started.
        int threshold = Draft.Threshold;
        RasterImageFilterOptions? filter = Draft.Parameters.ImageFilterOptions;
        GCodeCommon.RasterMode mode = Draft.Parameters.FillingType;
        // Mesma resolução que a impressão produz.
        float lineSpacingMm = Math.Max(Draft.Parameters.FillingLineSpacingMm ?? 0.01f, 0.01f);

        IsBusy = true;
        try
        {
            await _svg.WaitForPendingDocumentSyncAsync();
            // A newer run started during the sync wait; this one stops without touching the
            // preview.
            if (generation != _generation)
            {
                return;
            }

            // lineSpacingMm was floored at 0.01 mm (null or 0.004 both become 0.01, while 0.2
            // stays 0.2), so the conversion never gets zero or a negative spacing.
            int dpi = GCodeCommon.LineSpacingMmToDpi(lineSpacingMm);
            string svgPath = _svg.TempFormattedSvgPath;
            byte[]? bytes = await Task.Run(() =>
            {
                using var preview = SvgLayerFillPreviewRenderer.RenderThresholdPreview(
                    SvgLayerRasterizer.Load(svgPath), layerId, dpi, threshold, mode, filter);
                // A null result from the renderer is treated as an empty preview and shows the
                // warning.
                if (preview is null)
                {
                    return null;
                }

                using var image = SKImage.FromBitmap(preview);
                using SKData encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                return encoded.ToArray();
            });

            // Second staleness check, since the render itself can outlast a newer run's start.
            if (generation != _generation)
            {
                return;
            }

            if (bytes is null)
            {
                ShowEmptyWarning = true;
                PreviewImage = null;
            }
            else
            {
                ShowEmptyWarning = false;
                PreviewImage = Camera.ConvertBytesToBitmap(bytes);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the previous PreviewImage and warning state are kept.
            LoggerProvider.GetSvgLogger().Warning(ex, "Falha ao gerar prévia do preenchimento da camada {LayerId}", layerId);
        }
        finally
        {
            // Only the newest run clears IsBusy, so an older run that finishes late cannot hide
            // the busy state of a run still in progress.
            if (generation == _generation)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Ends the throttled preview subscription; a run already in flight still completes.
    /// </summary>
    public void Dispose() => _subscriptions.Dispose();
}

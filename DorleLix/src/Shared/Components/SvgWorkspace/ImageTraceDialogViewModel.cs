/*
 * Holds the state of the image-trace dialog: the chosen method and its parameters, a live preview,
 * and the confirm and cancel flow. While the dialog is open, parameter changes are throttled into
 * preview requests sent through the OnPreview delegate. Confirm sends the same options to
 * OnConfirm, whose boolean result decides between closing and showing the nothing-found warning. A
 * generation counter shared by Open, Close and the preview path drops preview results that arrive
 * after a newer request or after closing. The owner sets both delegates, and while either is null
 * its action returns without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace
{
    public sealed class ImageTraceDialogViewModel : ViewModelBase
    {
        [Reactive] public bool IsOpen { get; set; }
        [Reactive] public bool IsBusy { get; private set; }

        [Reactive] public bool ShowNothingFoundWarning { get; private set; }

        /// <summary>
        /// Index 0 of the option list is the default method, so reordering that list changes the
        /// initial selection.
        /// </summary>
        [Reactive] public ImageTraceMethodOption SelectedMethod { get; set; } = ImageTraceMethodOption.All[0];
        [Reactive] public int Threshold { get; set; } = 250;
        [Reactive] public bool Invert { get; set; }
        [Reactive] public int GrayLevels { get; set; } = 4;
        [Reactive] public int ColorCount { get; set; } = 5;
        [Reactive] public double MinRegionAreaPx { get; set; } = 3.0;

        public IReadOnlyList<ImageTraceMethodOption> MethodOptions => ImageTraceMethodOption.All;
        [Reactive] public Bitmap? PreviewImage { get; private set; }
        [Reactive] public bool IsPreviewBusy { get; private set; }
        [Reactive] public bool ShowPreviewEmptyWarning { get; private set; }

        /// <summary>
        /// Renders a preview bitmap for the given options; a null result is shown as the
        /// empty-preview warning instead of an image.
        /// </summary>
        public Func<ImageTraceOptions, Task<Bitmap?>>? OnPreview { get; set; }
        /// <summary>
        /// Incremented on every preview request and on Close; a pending preview applies its result
        /// only while its captured value still equals this.
        /// </summary>
        private int _previewGeneration;

        /// <summary>
        /// These flags have no setters, so the SelectedMethod subscription in the constructor
        /// raises their change notifications.
        /// </summary>
        public bool ShowThresholdFields => SelectedMethod.Value is ImageTraceMethod.BrightnessCutoff or ImageTraceMethod.EdgeDetection;
        public bool ShowGrayLevelsField => SelectedMethod.Value == ImageTraceMethod.Grayscale;
        public bool ShowColorCountField => SelectedMethod.Value == ImageTraceMethod.ColorQuantization;
        /// <summary>
        /// True means the trace succeeded and the dialog closes; false keeps it open with
        /// ShowNothingFoundWarning set.
        /// </summary>
        public Func<ImageTraceOptions, Task<bool>>? OnConfirm { get; set; }
        public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public ImageTraceDialogViewModel()
        {
            SelectedMethod = ImageTraceMethodOption.All[0];
            Threshold = 250;
            GrayLevels = 4;
            ColorCount = 5;
            MinRegionAreaPx = 3.0;

            // Confirm is disabled while IsBusy is set, so a second click cannot start another
            // OnConfirm call before the first finishes.
            ConfirmCommand = ReactiveCommand.CreateFromTask(ConfirmAsync, this.WhenAnyValue(x => x.IsBusy, (bool busy) => !busy));
            CancelCommand = ReactiveCommand.Create(Close);

            this.WhenAnyValue(x => x.SelectedMethod)
                .Subscribe(_ =>
                {
                    // The nothing-found warning belonged to the previous method, so it is cleared
                    // on every selection change.
                    ShowNothingFoundWarning = false;
                    this.RaisePropertyChanged(nameof(ShowThresholdFields));
                    this.RaisePropertyChanged(nameof(ShowGrayLevelsField));
                    this.RaisePropertyChanged(nameof(ShowColorCountField));
                });
            
            // Skip(1) drops the initial emission, Where ignores changes made while closed,
            // Throttle waits for 200 ms of quiet so dragging a slider yields one preview, and
            // ObserveOn returns to the UI thread because the preview sets bound properties.
            this.WhenAnyValue(x => x.SelectedMethod, x => x.Threshold, x => x.Invert, x => x.GrayLevels, x => x.ColorCount, x => x.MinRegionAreaPx)
                .Skip(1)
                .Where(_ => IsOpen)
                .Throttle(System.TimeSpan.FromMilliseconds(200), RxApp.TaskpoolScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async _ => await RegeneratePreviewAsync());
        }

        public void Open()
        {
            ShowNothingFoundWarning = false;
            IsOpen = true;
            // Fire-and-forget: opening shows a preview at once instead of waiting for the first
            // parameter change.
            _ = RegeneratePreviewAsync();
        }

        public void Close()
        {
            IsOpen = false;
            IsBusy = false;
            ShowNothingFoundWarning = false;
            // Bumping the generation makes any preview still in flight discard its bitmap and
            // leave IsPreviewBusy untouched.
            _previewGeneration++;
            PreviewImage = null;
            IsPreviewBusy = false;
            ShowPreviewEmptyWarning = false;
        }

        private ImageTraceOptions BuildOptions() => new()
        {
            Method = SelectedMethod.Value,
            Threshold = Threshold,
            Invert = Invert,
            GrayLevels = GrayLevels,
            ColorCount = ColorCount,
            MinRegionAreaPx = MinRegionAreaPx
        };

        private async Task RegeneratePreviewAsync()
        {
            // Example: a request takes generation 3; the user changes Threshold and the next
            // request takes 4, so when the first bitmap arrives 3 != 4 and it is dropped.
            int generation = ++_previewGeneration;
            if (OnPreview == null) return;
            IsPreviewBusy = true;
            try
            {
                var bitmap = await OnPreview(BuildOptions());
                if (generation != _previewGeneration) return;
                PreviewImage = bitmap;
                ShowPreviewEmptyWarning = bitmap == null;
            }
            finally
            {
                // Only the newest request clears the busy flag, so an older request finishing
                // first doesn't hide the newer one's progress.
                if (generation == _previewGeneration) IsPreviewBusy = false;
            }
        }
        private async Task ConfirmAsync()
        {
            if (OnConfirm == null) return;

            IsBusy = true;
            ShowNothingFoundWarning = false;

            try
            {
                var options = BuildOptions();
                var shouldClose = await OnConfirm(options);

                if (shouldClose)
                {
                    Close();
                }
                else
                {
                    ShowNothingFoundWarning = true;
                }
            }
            finally
            {
                // Runs even if OnConfirm throws, so the command is re-enabled.
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Item do ComboBox de método de traçado do imagetrace, com label/descrição em PT-BR para o editor.
    /// </summary>
    public sealed record ImageTraceMethodOption(ImageTraceMethod Value, string Label, string Description)
    {
        public static IReadOnlyList<ImageTraceMethodOption> All { get; } = new[]
        {
            new ImageTraceMethodOption(ImageTraceMethod.BrightnessCutoff,
                "Corte de brilho",
                "Um limiar só: mais escuro que o corte vira traço. Bom para logos e desenhos de linha."),
            new ImageTraceMethodOption(ImageTraceMethod.EdgeDetection,
                "Detecção de bordas",
                "Traça só onde há transição brusca de tom (o contorno das formas)."),
            new ImageTraceMethodOption(ImageTraceMethod.Grayscale,
                "Cinzas",
                "Posteriza em várias faixas de cinza, uma sobre a outra - reproduz um degradê em blocos."),
            new ImageTraceMethodOption(ImageTraceMethod.ColorQuantization,
                "Quantização de cor",
                "Agrupa a imagem em poucas cores (uma forma por cor), preservando a cor original."),
        };

        /// <summary>
        /// Returns Label, so an item shown without a template displays its label.
        /// </summary>
        public override string ToString() => Label;
    }
}

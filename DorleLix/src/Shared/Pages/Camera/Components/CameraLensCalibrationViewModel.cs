/*
 * View model for the lens-correction screen: it shows the live camera stream, captures board
 * photos through ICameraService, computes a correction once enough photos are accepted, discards
 * photos, removes an active correction, and saves the printable template. The counts, the active
 * flag and the minimum photo count all come from the camera service through RefreshStatus, which
 * each command calls after changing service state. CaptureGuide reads CapturedViews and _minViews,
 * so it runs after RefreshStatus to report current numbers. Capture and compute set IsBusy while
 * they run, and the capture, compute, discard and remove commands are disabled while it is true.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CameraDLL.Models;
using IconPacks.Avalonia.Lucide;
using System.Diagnostics;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

public class CameraLensCalibrationViewModel : ViewModelBase
{
    /// <summary>O gabarito impresso, também embutido no programa como asset.</summary>
    public static readonly Uri TemplatePdfUri =
        new("avares://DorleLix/Assets/camera_lens_charuco_A4.pdf");

    /// <summary>Erro médio (px) abaixo do qual a correção é ótima.</summary>
    public const double GoodRmsPx = 0.5;

    /// <summary>Acima deste erro a correção deve ser recalculada com mais fotos.</summary>
    public const double PoorRmsPx = 1.0;

    public const string HelpMessage =
        "A correção é opcional: vale a pena quando linhas retas aparecem curvas perto das bordas da imagem.\n\n"
        + "1. Salve o gabarito e imprima em tamanho real (100%, sem \"ajustar à página\"). Cole numa "
        + "superfície rígida e plana (papelão, MDF, acrílico): papel ondulado engana a medida.\n"
        + "2. Deixe a câmera com o foco e a altura de trabalho. Se mudar qualquer um dos dois, ou a "
        + "resolução da câmera, refaça a correção.\n"
        + "3. Capture de 10 a 15 fotos com o tabuleiro em posições diferentes: centro, bordas e os "
        + "quatro cantos da imagem (é nas bordas que a lente mais distorce). Nos cantos, encoste a quina "
        + "do tabuleiro no canto da imagem, com parte dele para fora: ele não precisa aparecer inteiro. "
        + "Em algumas fotos, incline o tabuleiro uns 15 a 30 graus.\n"
        + "4. Clique em Calcular correção. Erro médio abaixo de 0,5 px é ótimo; acima de 1 px, descarte "
        + "as fotos e capture de novo.\n"
        + "5. Refaça a calibração de 9 pontos (aba Calibração) e clique em Salvar Configurações.";

    /// <summary>
    /// Fed by RawImageStream on the UI thread; RawImage reads its latest value and is null until
    /// the stream emits.
    /// </summary>
    private readonly ObservableAsPropertyHelper<Bitmap> _rawImage;

    public ICameraService CameraService { get; }

    public Bitmap? RawImage => _rawImage.Value;

    private Bitmap? _lastCaptureImage;
    /// <summary>Última foto capturada, para o usuário conferir o que o detector viu.</summary>
    public Bitmap? LastCaptureImage
    {
        get => _lastCaptureImage;
        private set => this.RaiseAndSetIfChanged(ref _lastCaptureImage, value);
    }

    private int _capturedViews;
    public int CapturedViews
    {
        get => _capturedViews;
        private set => this.RaiseAndSetIfChanged(ref _capturedViews, value);
    }

    private string _captureStatus = string.Empty;
    public string CaptureStatus
    {
        get => _captureStatus;
        private set => this.RaiseAndSetIfChanged(ref _captureStatus, value);
    }

    private bool _isCaptureRejected;
    public bool IsCaptureRejected
    {
        get => _isCaptureRejected;
        private set => this.RaiseAndSetIfChanged(ref _isCaptureRejected, value);
    }

    private string _correctionStatus = string.Empty;
    public string CorrectionStatus
    {
        get => _correctionStatus;
        private set => this.RaiseAndSetIfChanged(ref _correctionStatus, value);
    }

    private bool _isCorrectionActive;
    public bool IsCorrectionActive
    {
        get => _isCorrectionActive;
        private set => this.RaiseAndSetIfChanged(ref _isCorrectionActive, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    /// <summary>
    /// Fallback minimum used until the service reports a positive MinViews. It is a plain field,
    /// not an observed property, so ComputeCommand's canExecute rereads it only when IsBusy or
    /// CapturedViews changes.
    /// </summary>
    private int _minViews = 5;

    public ReactiveCommand<Unit, Unit> CaptureCommand { get; }
    public ReactiveCommand<Unit, Unit> ComputeCommand { get; }
    public ReactiveCommand<Unit, Unit> DiscardViewsCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveCorrectionCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveTemplateCommand { get; }

    public PopupDialogViewModel HelpDialog { get; } = new()
    {
        Title = "Correção da lente",
        Message = HelpMessage,
        Icon = PackIconLucideKind.HelpCircle,
        Buttons = PopupDialogButtons.Ok,
    };

    public PopupDialogViewModel ResultDialog { get; } = new()
    {
        Title = "Correção da lente",
        Buttons = PopupDialogButtons.Ok,
    };

    public PopupDialogViewModel RemoveDialog { get; } = new()
    {
        Title = "Remover correção da lente",
        Message = "A imagem volta a sair sem correção, e a calibração de 9 pontos, feita sobre a imagem "
                  + "corrigida, é apagada. Remover a correção?",
        Icon = PackIconLucideKind.Trash2,
        Buttons = PopupDialogButtons.Cancelar | PopupDialogButtons.Sim,
    };

    public CameraLensCalibrationViewModel(ICameraService cameraService)
    {
        CameraService = cameraService;

        _rawImage = CameraService.RawImageStream
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, x => x.RawImage);

        var idle = this.WhenAnyValue(x => x.IsBusy).Select(busy => !busy);

        CaptureCommand = ReactiveCommand.CreateFromTask(CaptureAsync, idle);

        // Enabled only when idle and enough photos exist; with _minViews 5, four captured views
        // keep it disabled and a fifth enables it.
        ComputeCommand = ReactiveCommand.CreateFromTask(
            ComputeAsync,
            this.WhenAnyValue(x => x.IsBusy, x => x.CapturedViews,
                (busy, views) => !busy && views >= _minViews));

        DiscardViewsCommand = ReactiveCommand.CreateFromTask(
            DiscardViewsAsync,
            this.WhenAnyValue(x => x.IsBusy, x => x.CapturedViews,
                (busy, views) => !busy && views > 0));

        RemoveCorrectionCommand = ReactiveCommand.CreateFromTask(
            RemoveCorrectionAsync,
            this.WhenAnyValue(x => x.IsBusy, x => x.IsCorrectionActive,
                (busy, active) => !busy && active));

        // Has no canExecute, so saving the template stays available while a capture or compute is
        // running.
        SaveTemplateCommand = ReactiveCommand.CreateFromTask(SaveTemplateAsync);

        // RefreshStatus runs first so CaptureGuide sees the service's current counts and minimum.
        RefreshStatus();
        CaptureStatus = CaptureGuide();
    }

    // ---------- Estado e textos ----------

    public void RefreshStatus()
    {
        LensCalibrationStatus status = CameraService.GetLensCalibrationStatus();
        // A MinViews of zero or less keeps the previous value; for example, a status with MinViews
        // 0 leaves the default 5 in place.
        _minViews = status.MinViews > 0 ? status.MinViews : _minViews;

        CapturedViews = status.CapturedViews;
        IsCorrectionActive = status.IsCalibrated;
        CorrectionStatus = DescribeCorrection(status);
    }

    public static string DescribeCorrection(LensCalibrationStatus status)
    {
        if (!status.IsCalibrated)
        {
            return "Sem correção (opcional): a imagem sai como a lente entrega. Vale a pena quando linhas "
                   + "retas aparecem curvas perto das bordas da imagem.";
        }

        // A missing Rms is shown as 0,00 px and rated as the best quality.
        double rms = status.Rms ?? 0;

        return $"Correção ativa · modelo {ModelName(status.Model)} · erro médio {FormatPx(rms)} "
               + $"({RmsQuality(rms)}) · {status.ImageWidth}x{status.ImageHeight} px · "
               + $"{status.CalibratedViews} fotos";
    }

    /// <summary>
    /// Only the exact value "k1" maps to the simple model; any other string containing "k3" maps to
    /// wide-angle, and null or anything else maps to the standard model.
    /// </summary>
    public static string ModelName(string? model) => model switch
    {
        "k1" => "simples",
        { } m when m.Contains("k3") => "grande-angular",
        _ => "padrão",
    };

    /// <summary>
    /// Both bounds are inclusive: 0.5 rates best, 0.7 and 1.0 rate good, 1.01 rates poor.
    /// </summary>
    public static string RmsQuality(double rms) => rms switch
    {
        <= GoodRmsPx => "ótimo",
        <= PoorRmsPx => "bom",
        _ => "ruim, capture de novo",
    };

    /// <summary>
    /// The fixed pt-BR culture gives a comma decimal separator whatever the system culture is:
    /// 0.456 becomes "0,46 px".
    /// </summary>
    private static string FormatPx(double px)
        => px.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) + " px";

    /// <summary>
    /// Three stages with _minViews 5: zero photos asks for at least 5, three photos reads "3 de
    /// pelo menos 5", and five or more says the correction can be computed.
    /// </summary>
    private string CaptureGuide()
    {
        if (CapturedViews == 0)
        {
            return $"Capture pelo menos {_minViews} fotos do tabuleiro (o ideal é de 10 a 15), "
                   + "em posições e inclinações diferentes, cobrindo os cantos da imagem.";
        }

        if (CapturedViews < _minViews)
        {
            return $"{CapturedViews} de pelo menos {_minViews} fotos. Mude o tabuleiro de lugar "
                   + "e capture de novo.";
        }

        return $"{CapturedViews} fotos capturadas. Pode calcular, ou capturar mais para cobrir "
               + "melhor as bordas.";
    }

    // ---------- Comandos ----------

    private async Task CaptureAsync()
    {
        // Disables the other gated commands while the capture runs; finally resets it even when
        // the service throws.
        IsBusy = true;
        try
        {
            LensCaptureResult result = await CameraService.CaptureLensViewAsync();

            byte[]? bytes = result.Image;
            // A null or empty image clears the preview instead of leaving the previous photo on
            // screen.
            LastCaptureImage = bytes is { Length: > 0 } ? Utils.Camera.ConvertBytesToBitmap(bytes) : null;

            // Refreshing before the message is built makes CaptureGuide use the count that
            // includes this photo.
            RefreshStatus();

            IsCaptureRejected = !result.Accepted;
            CaptureStatus = result.Accepted
                ? $"Foto {result.Views}: {result.Corners} cantos encontrados. " + CaptureGuide()
                : RejectionMessage(result);
        }
        catch (Exception)
        {
            // Any exception from the service is shown as a rejected capture with a generic
            // message; the preview and counts keep their previous values.
            IsCaptureRejected = true;
            CaptureStatus = "Não foi possível capturar a foto. Confira se a câmera está selecionada.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Known error codes are matched first; otherwise the corner count separates a partly detected
    /// board (some corners) from one not found at all (zero corners).
    /// </summary>
    public static string RejectionMessage(LensCaptureResult result) => result.Error switch
    {
        "no_frame" => "Não há imagem da câmera. Confira se a câmera está selecionada.",
        "size_changed" => "A resolução da câmera mudou desde a primeira foto. Descarte as fotos e comece de novo.",
        _ when result.Corners > 0 =>
            $"Foto descartada: só {result.Corners} cantos do tabuleiro apareceram. "
            + "Mostre um pedaço maior do tabuleiro, com foco e luz uniforme.",
        _ =>
            "Foto descartada: o tabuleiro não foi encontrado. Confira o foco, a luz (sem reflexo) "
            + "e se ele está na imagem.",
    };

    private async Task ComputeAsync()
    {
        IsBusy = true;
        // Clears any earlier rejection highlight so the progress text is not shown as an error.
        IsCaptureRejected = false;
        CaptureStatus = "Calculando a correção…";

        try
        {
            LensComputeResult result = await CameraService.ComputeLensCalibrationAsync();

            // Runs whether or not the compute succeeded, so the counts and IsCorrectionActive
            // match the service before the dialog text is chosen.
            RefreshStatus();

            if (result.Ok)
            {
                // The last photo no longer describes the state once a correction exists, so the
                // preview is cleared.
                LastCaptureImage = null;
                CaptureStatus = CaptureGuide();

                double rms = result.Rms ?? 0;
                // A badge icon means an error of at most 1.0 px (best or good); anything worse
                // gets the discard icon. A missing Rms counts as 0.
                ResultDialog.Icon = rms <= PoorRmsPx ? PackIconLucideKind.BadgeCheck : PackIconLucideKind.Trash2;
                ResultDialog.Message =
                    $"Correção calculada com {result.Views} fotos, modelo {ModelName(result.Model)}. "
                    + $"Erro médio {FormatPx(rms)} ({RmsQuality(rms)}).\n\n"
                    + "A calibração de 9 pontos foi apagada, porque foi medida na imagem sem esta correção. "
                    + "Refaça-a na aba Calibração e clique em Salvar Configurações.";
            }
            else
            {
                ResultDialog.Icon = PackIconLucideKind.Trash2;
                // Maps the service's failure codes to guidance; any unrecognised code asks the
                // user to discard the photos and start over.
                ResultDialog.Message = result.Error switch
                {
                    "too_few_views" =>
                        $"São necessárias pelo menos {_minViews} fotos aceitas.",
                    "unstable" =>
                        "As fotos não cobriram as bordas e os cantos da imagem o suficiente para uma "
                        + "correção confiável. Capture mais fotos com o tabuleiro nos cantos e calcule "
                        + "de novo.",
                    _ =>
                        "Não foi possível calcular a correção com estas fotos. Descarte-as e capture de "
                        + "novo, variando mais a posição e a inclinação do tabuleiro.",
                };
                CaptureStatus = CaptureGuide();
            }

            ResultDialog.Open();
        }
        catch (Exception)
        {
            // RefreshStatus is not called on this path, so the status fields keep the values they
            // had before the compute.
            ResultDialog.Icon = PackIconLucideKind.Trash2;
            ResultDialog.Message = "Não foi possível calcular a correção.";
            ResultDialog.Open();
            CaptureStatus = CaptureGuide();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Does not set IsBusy. After the service drops the views it clears the preview and the
    /// rejection flag, then rereads the status before rebuilding the guide text.
    /// </summary>
    private async Task DiscardViewsAsync()
    {
        await CameraService.DiscardLensViewsAsync();

        LastCaptureImage = null;
        IsCaptureRejected = false;

        RefreshStatus();
        CaptureStatus = CaptureGuide();
    }

    private async Task RemoveCorrectionAsync()
    {
        // Only an explicit Sim proceeds; any other result returns without touching the service.
        if (await RemoveDialog.OpenAsync() != PopupDialogResult.Sim)
            return;

        await CameraService.ClearLensCalibrationAsync();
        // Rereading the status clears IsCorrectionActive, which in turn disables this command.
        RefreshStatus();
    }

    private static async Task SaveTemplateAsync()
    {
        // Saving needs a desktop window for the file picker; under any other lifetime the command
        // does nothing.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return;

        // The active window is preferred as the picker's owner, with MainWindow as fallback.
        Window? window = System.Linq.Enumerable.FirstOrDefault(lifetime.Windows, w => w.IsActive)
                         ?? lifetime.MainWindow;

        if (window is null)
            return;

        IStorageFile? file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Salvar gabarito da lente",
            DefaultExtension = "pdf",
            SuggestedFileName = "gabarito-lente-charuco-A4.pdf",
            ShowOverwritePrompt = true,
        });

        // Null when the user cancels the picker.
        if (file is null)
            return;

        string path = file.Path.LocalPath;

        try
        {
            // Copies the embedded PDF asset byte for byte; File.Create truncates an existing file,
            // after the picker has already asked about overwriting.
            using (Stream input = AssetLoader.Open(TemplatePdfUri))
            using (FileStream output = File.Create(path))
            {
                input.CopyTo(output);
            }

            // Opens the saved PDF with the shell's default handler so it can be printed. Any
            // exception from copying or opening is caught here and nothing is reported.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}

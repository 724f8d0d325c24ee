using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Platform;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CameraDLL.Models;
using IconPacks.Avalonia.Lucide;
using DorleLix.Modules.Galvo;
using DorleLix.Modules.Cartesian;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Svg.Skia;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

    public class CameraCalibrationViewModel : ViewModelBase
    {
        /// <summary>Base da URI do asset embutido com o gabarito de cada tamanho: vai <c>{base}150x150.svg</c>, <c>{base}100x100.svg</c>, etc.</summary>
        private const string CalibrationSvgAssetPathBase = "avares://DorleLix/Assets/calibration_";

        /// <summary>
        /// Example: size 150 gives calibration_150x150.svg inside a DorleLix folder under the
        /// system temp directory.
        /// </summary>
        private static readonly string CalibrationSvgTempPathBase = Path.Combine(Path.GetTempPath(), "DorleLix", "calibration_");

        /// <summary>Tamanhos de gabarito de calibração disponíveis no app (área quadrada, em mm).</summary>
        public static IReadOnlyList<CalibrationSize> AvailableSizes { get; } =
        [
            new() { SizeMm = 200, DisplayName = "200x200 mm" },
            new() { SizeMm = 190, DisplayName = "190x190 mm" },
            new() { SizeMm = 180, DisplayName = "180x180 mm" },
            new() { SizeMm = 150, DisplayName = "150x150 mm" },
            new() { SizeMm = 100, DisplayName = "100x100 mm" }
        ];

        /// <summary>Tamanho do gabarito usado por padrão quando não há tamanho de calibração salvo.</summary>
        public static CalibrationSize DefaultSize { get; } = AvailableSizes.First(size => size.SizeMm == 150);

        private CalibrationSize _selectedCalibrationSize;

        private readonly ObservableAsPropertyHelper<Bitmap> _rawImage;
        private readonly ObservableAsPropertyHelper<Bitmap> _calibratedImage;

        private int? _lastDetectionCount;
        private bool _isWaitingMissingPoints;

        /// <summary>
        /// URI do asset embutido com o SVG do gabarito de calibração do tamanho pedido.
        /// </summary>
        public static Uri CalibrationSvgAssetUri(int sizeMm) => new($"{CalibrationSvgAssetPathBase}{sizeMm}x{sizeMm}.svg");

        /// <summary>
        /// Caminho temporário em que o gabarito de calibração do tamanho pedido é gerado e aberto na área de trabalho.
        /// </summary>
        private static string CalibrationSvgTempPath(int sizeMm) => $"{CalibrationSvgTempPathBase}{sizeMm}x{sizeMm}.svg";

        public CalibrationSize SelectedCalibrationSize
        {
            get => _selectedCalibrationSize;
            set
            {
                // Null is ignored, so the property stays non-null from construction onward. This
                // matters because the template path and the dialogs read SizeMm from it.
                if (value == null)
                {
                    return;
                }

                this.RaiseAndSetIfChanged(ref _selectedCalibrationSize, value);
            }
        }

        private string _calibratedAreaLabel = string.Empty;

        /// <summary>
        /// Descreve a área coberta pela calibração atual: o tamanho do gabarito calibrado, "Calibrada" quando a
        /// informação de tamanho não estava no arquivo salvo (calibração gravada por versões antigas) ou
        /// "Calibrada · sem calibração" quando não há um destorcedor calibrado.
        /// </summary>
        public string CalibratedAreaLabel
        {
            get => _calibratedAreaLabel;
            private set => this.RaiseAndSetIfChanged(ref _calibratedAreaLabel, value);
        }

        public Bitmap RawImage => _rawImage.Value;
        public Bitmap CalibratedImage => _calibratedImage.Value;

        private double _rawImagePixelWidth = 1;

        public double RawImagePixelWidth
        {
            get => _rawImagePixelWidth;
            private set => this.RaiseAndSetIfChanged(ref _rawImagePixelWidth, value);
        }

        private double _rawImagePixelHeight = 1;

        public double RawImagePixelHeight
        {
            get => _rawImagePixelHeight;
            private set => this.RaiseAndSetIfChanged(ref _rawImagePixelHeight, value);
        }

        private double _calibratedImagePixelWidth = 1;

        public double CalibratedImagePixelWidth
        {
            get => _calibratedImagePixelWidth;
            private set => this.RaiseAndSetIfChanged(ref _calibratedImagePixelWidth, value);
        }

        private double _calibratedImagePixelHeight = 1;

        public double CalibratedImagePixelHeight
        {
            get => _calibratedImagePixelHeight;
            private set => this.RaiseAndSetIfChanged(ref _calibratedImagePixelHeight, value);
        }

        public ObservableCollection<Point> SelectedPoints { get; } = [];
        private readonly HashSet<Point> _detectedPoints = [];

        /// <summary>Indica se o ponto faz parte dos pontos achados pela última detecção automática, para ser exibido com cor diferente.</summary>
        public bool IsDetectedPoint(Point point) => _detectedPoints.Contains(point);

        private string _pointsStatus = string.Empty;

        /// <summary>Mensagem de status mostrada abaixo das imagens: orienta quantos pontos marcar ou confirmar.</summary>
        public string PointsStatus
        {
            get => _pointsStatus;
            private set => this.RaiseAndSetIfChanged(ref _pointsStatus, value);
        }

        /// <summary>
        /// Indica que a última detecção achou menos pontos do que o gabarito tem e agora o operador precisa
        /// marcar com clique só os pontos que faltam.
        /// </summary>
        public bool IsWaitingMissingPoints
        {
            get => _isWaitingMissingPoints;
            private set => this.RaiseAndSetIfChanged(ref _isWaitingMissingPoints, value);
        }

        /// <summary>
        /// The dialogs and the size selector share this list, so every size offered here also has a
        /// template written to the temp folder.
        /// </summary>
        public ObservableCollection<CalibrationSize> CalibrationSizes { get; } =
        [
            .. AvailableSizes
        ];

        public ReactiveCommand<Unit, Unit> DetectPointsCommand { get; }
        public ReactiveCommand<Unit, Unit> ConfirmPointsCommand { get; }
        public ReactiveCommand<Unit, Unit> ResetPointsCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenCalibrationTemplateCommand { get; }
        public ICameraService CameraService { get; }
        public PopupDialogViewModel HelpDialog { get; } = new PopupDialogViewModel
        {
            Title = "Ajuda da calibração",
            Message = "Original:" + "\n" +
                      "- Detectar pontos: acha os pontos do gabarito na imagem; se faltar algum, clique só nos que faltam" + "\n" +
                      "- Scroll: zoom" + "\n" +
                      "- Botão do meio: mover" + "\n" +
                      "- Clique esquerdo: adiciona um ponto" + "\n" +
                      "- Clique direito: remove um ponto próximo" + "\n" +
                      "- Marque os 9 pontos do gabarito, em qualquer ordem. O número que aparece ao lado de cada ponto marcado deve ser o mesmo gravado no gabarito." + "\n" +
                      "\nCalibrada:" + "\n" +
                      "- Scroll: zoom" + "\n" +
                      "- Botão do meio: mover",
            Icon = PackIconLucideKind.HelpCircle,
            Buttons = PopupDialogButtons.Ok
        };

        public PopupDialogViewModel TemplateSizeDialog { get; } = new PopupDialogViewModel
        {
            Title = "Abrir gabarito",
            Message = "Qual o tamanho do gabarito de calibração?",
            Buttons = PopupDialogButtons.Ok | PopupDialogButtons.Cancelar
        };

        public PopupDialogViewModel ConfirmSizeDialog { get; } = new PopupDialogViewModel
        {
            Title = "Confirmar calibração",
            Message = "Qual gabarito foi gravado?",
            Buttons = PopupDialogButtons.Ok | PopupDialogButtons.Cancelar
        };

        public PopupDialogViewModel PointsErrorDialog { get; } = new PopupDialogViewModel
        {
            Title = "Pontos da calibração",
            Icon = PackIconLucideKind.CircleAlert,
            Buttons = PopupDialogButtons.Ok
        };

        public CameraCalibrationViewModel()
        {
            CameraService = App.Services.GetRequiredService<ICameraService>();

            // Mostra o tamanho salvo no arquivo de calibração para que ele não precise ser informado
            // novamente ao recalibrar.
            _selectedCalibrationSize = CalibrationSizes.FirstOrDefault(size =>
                size.SizeMm == CameraService.LastCalibrationSizeMm) ?? DefaultSize;
            TemplateSizeDialog.Options = CalibrationSizes;
            ConfirmSizeDialog.Options = CalibrationSizes;
            UpdateCalibratedAreaLabel(CameraService.IsCalibrated());

            _rawImage = CameraService.RawImageStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.RawImage);
            // A second subscription to the same stream keeps the pixel size in step with each
            // frame. ObserveOn runs it on the UI thread, because these properties are bound to the
            // view.
            CameraService.RawImageStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(UpdateRawImageMetrics);

            _calibratedImage = CameraService.CalibratedImageStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.CalibratedImage);
            CameraService.CalibratedImageStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(UpdateCalibratedImageMetrics);

            DetectPointsCommand = ReactiveCommand.CreateFromTask(DetectPoints);
            ConfirmPointsCommand = ReactiveCommand.CreateFromTask(ConfirmPoints);
            ResetPointsCommand = ReactiveCommand.CreateFromTask(ResetPoints);

            LoadCalibrationCommand = ReactiveCommand.CreateFromTask(LoadCalibration);
            SaveCalibrationCommand = ReactiveCommand.CreateFromTask(SaveCalibration);
            OpenCalibrationTemplateCommand = ReactiveCommand.CreateFromTask(OpenCalibrationTemplate);

            // The status is recomputed on every add, remove or clear, including clicks made by the
            // operator.
            SelectedPoints.CollectionChanged += (_, _) => UpdatePointsStatus();
            UpdatePointsStatus();
        }

        /// <summary>
        /// Detecta os pontos do gabarito no frame cru atual e preenche a lista de pontos marcados.
        /// </summary>
        private async Task DetectPoints()
        {
            var rawBitmap = RawImage;
            if (rawBitmap == null)
            {
                PointsErrorDialog.Message = "Não há imagem da câmera para detectar os pontos.";
                PointsErrorDialog.Open();
                return;
            }

            // The frame is encoded to bytes here, on the calling thread. The background task then
            // works only on its own byte array and never touches the Bitmap.
            byte[] encoded;
            using (var stream = new MemoryStream())
            {
                rawBitmap.Save(stream);
                encoded = stream.ToArray();
            }

            IReadOnlyList<Point> detected;
            try
            {
                detected = await Task.Run(() =>
                {
                    using var stream = new MemoryStream(encoded);
                    // A frame that cannot be decoded yields an empty list, exactly like a failed
                    // detection. Both end in the "no point found" status rather than an error
                    // dialog.
                    return CalibrationPointDetector.TryDecodeGray(stream, out var gray, out var width, out var height)
                        ? CalibrationPointDetector.Detect(gray, width, height)
                        : [];
                });
            }
            catch (Exception exception)
            {
                detected = [];
            }

            ApplyDetectedPoints(detected);
        }

        /// <summary>
        /// Copia os pontos encontrados pela detecção para a lista de pontos marcados e marca quais deles vieram
        /// da detecção (para serem exibidos com cor diferente).
        /// </summary>
        private void ApplyDetectedPoints(IReadOnlyList<Point> detected)
        {
            _detectedPoints.Clear();
            foreach (var point in detected)
            {
                _detectedPoints.Add(point);
            }

            // The count is stored even when it is zero, because it decides the correction mode and
            // the status text.
            _lastDetectionCount = detected.Count;

            // Mesmo quando a detecção acha todos os pontos, eles são detectados de forma independente:
            // cada um entra na lista de marcados e o operador confere a numeração antes de confirmar.
            SelectedPoints.Clear();
            foreach (var point in detected)
            {
                SelectedPoints.Add(point);
            }

            UpdatePointsStatus();
        }

        /// <summary>
        /// Atualiza <see cref="PointsStatus"/>, que mostra o contador de pontos marcados e o que fazer depois
        /// da detecção, e <see cref="IsWaitingMissingPoints"/>.
        /// </summary>
        private void UpdatePointsStatus()
        {
            var required = 9;
            var marked = SelectedPoints.Count;
            var remaining = required - marked;

            // O modo de correção só existe logo após uma detecção automática: ela pode ter achado menos pontos
            // do que o gabarito tem, e o operador precisa marcar só os que faltam clicando na imagem.
            IsWaitingMissingPoints = _lastDetectionCount < required && remaining > 0;

            // Checks run in this order: too many points first, then exactly nine, then the
            // empty-detection case, then the correction mode, and finally the plain counter.
            if (marked > required)
            {
                PointsStatus = $"Há {marked} pontos marcados, mas o gabarito tem {required}. " +
                               "Remova os que sobram com o clique direito.";
                return;
            }

            if (marked == required)
            {
                // The "detected" wording is used only when every marked point came from the last
                // detection. A single manually clicked point switches to the "marked" wording.
                // Points are compared by exact coordinate equality.
                PointsStatus = _detectedPoints.IsSupersetOf(SelectedPoints)
                    ? $"Os {required} pontos foram detectados. Confira a numeração e clique em Confirmar."
                    : $"Os {required} pontos estão marcados. Confira a numeração e clique em Confirmar.";
                return;
            }

            // The pattern "is 0" matches only a detection that actually ran and found nothing. It
            // does not match null, which means no detection has run yet.
            if (_lastDetectionCount is 0 && marked == 0)
            {
                PointsStatus = "Nenhum ponto do gabarito foi encontrado na imagem. " +
                               $"Clique nos {required} pontos, ou confira o foco e a iluminação e detecte de novo.";
                return;
            }

            if (IsWaitingMissingPoints)
            {
                var missing = remaining == 1
                    ? "Clique na imagem no ponto que falta."
                    : $"Clique na imagem nos {remaining} pontos que faltam.";
                PointsStatus = $"{_lastDetectionCount} de {required} pontos detectados (em verde). {missing}";
                return;
            }

            PointsStatus = marked == 0
                ? $"Clique em Detectar pontos, ou marque os {required} pontos do gabarito clicando na imagem."
                : $"{marked} de {required} pontos marcados.";
        }
        internal void RefreshCalibratedAreaLabel() => UpdateCalibratedAreaLabel(CameraService.IsCalibrated());

        private void UpdateCalibratedAreaLabel(bool isCalibrated)
        {
            var lastSizeMm = CameraService.LastCalibrationSizeMm;
            // An uncalibrated service always wins, whatever size is still recorded.
            if (!isCalibrated)
            {
                CalibratedAreaLabel = "Calibrada · sem calibração";
                return;
            }

            if (lastSizeMm is int sizeMm)
            {
                CalibratedAreaLabel = $"Calibrada · {sizeMm}x{sizeMm} mm";
                return;
            }

            // A calibração deste arquivo foi gravada por versões antigas, sem o tamanho do gabarito.
            CalibratedAreaLabel = "Calibrada";
        }

        internal void AddSelectedPoint(Point clickPoint, Size imageSize, PixelSize bitmapSize)
        {
            if (!TryGetImageCoordinate(clickPoint, imageSize, bitmapSize, out var imageCoord))
            {
                return;
            }

            SelectedPoints.Add(imageCoord);
        }

        internal void RemoveSelectedPoint(Point clickPoint, Size imageSize, PixelSize bitmapSize)
        {
            if (!TryGetImageCoordinate(clickPoint, imageSize, bitmapSize, out var imageCoord))
            {
                return;
            }

            for (var index = 0; index < SelectedPoints.Count; index++)
            {
                var point = SelectedPoints[index];
                // The match uses a square of under 10 bitmap pixels on each axis, not a circle,
                // and it is measured in bitmap pixels rather than on screen. Only the first match
                // in list order is removed, so overlapping points go one per right-click.
                if (Math.Abs(imageCoord.X - point.X) >= 10 || Math.Abs(imageCoord.Y - point.Y) >= 10)
                {
                    continue;
                }

                SelectedPoints.RemoveAt(index);
                break;
            }
        }

        private async Task ConfirmPoints()
        {
            // Exactly nine points are required. Both fewer and more are rejected before any grid
            // matching.
            if (SelectedPoints.Count != 9)
            {
                PointsErrorDialog.Message = "Marque os 9 pontos do gabarito, em qualquer ordem. " +
                                            $"Pontos marcados: {SelectedPoints.Count}.";
                PointsErrorDialog.Open();
                return;
            }

            // A ligação ponto <-> número é deduzida da geometria do gabarito: cada um dos 9 pontos marcados
            // tem que cair em cima de um ponto distinto da grade 3x3.
            var cells = CalibrationGrid.AssignCells(SelectedPoints);
            // Null means the points could not be matched to the 3x3 grid, and nothing is
            // calibrated.
            if (cells == null)
            {
                PointsErrorDialog.Message = "Os pontos marcados não formam a grade 3x3 do gabarito. " +
                                            "Confira se cada um dos 9 pontos foi marcado uma vez só.";
                PointsErrorDialog.Open();
                return;
            }

            // The size is asked only after the grid has been validated. Cancelling returns before
            // anything is sent to the camera service, so the current calibration is left
            // untouched.
            var selectedSize = await AskCalibrationSize(ConfirmSizeDialog);
            if (selectedSize == null)
            {
                return;
            }

            // Coordenadas do mundo (em mm): origem no centro do gabarito, com o primeiro ponto (esquerda superior)
            // em (-lado/2, +lado/2).
            var half = selectedSize.SizeMm / 2d;
            var gridRealCoordinates = new List<PointCoordinates>
            {
                new() { X = -half, Y = +half }, // Esquerda, Superior
                new() { X =  0,     Y = +half }, // Centro,   Superior
                new() { X = +half, Y = +half }, // Direita,  Superior
                new() { X = -half, Y =  0     }, // Esquerda, Meio
                new() { X =  0,     Y =  0     }, // Centro,   Meio
                new() { X = +half, Y =  0     }, // Direita,  Meio
                new() { X = -half, Y = -half }, // Esquerda, Inferior
                new() { X =  0,     Y = -half }, // Centro,   Inferior
                new() { X = +half, Y = -half }, // Direita,  Inferior
            };

            var imageCoordinates = new List<PointCoordinates>();
            var realCoordinates = new List<PointCoordinates>();
            for (var index = 0; index < SelectedPoints.Count; index++)
            {
                var point = SelectedPoints[index];
                // The cast truncates toward zero, so the fraction of a pixel is dropped. For
                // example, 123.7 becomes 123.
                imageCoordinates.Add(new PointCoordinates { X = (int)point.X, Y = (int)point.Y });
                // O número do ponto é a casa do gabarito em que ele pousou, independentemente da ordem em
                // que o operador marcou os pontos.
                realCoordinates.Add(gridRealCoordinates[cells[index]]);
            }

            var payload = new CalibrationPayload
            {
                ImgCoords = imageCoordinates,
                RealCoords = realCoordinates
            };

            // The coordinates are sent before the size is stored. The label is then forced to
            // calibrated without querying the service.
            CameraService.AddCalibrationCoordinate(payload);
            CameraService.SetCalibrationSizeMm(selectedSize.SizeMm);
            UpdateCalibratedAreaLabel(true);
        }

        private Task<Unit> ResetPoints()
        {
            CameraService.ResetCalibration();
            _detectedPoints.Clear();
            _lastDetectionCount = null;
            // Points are cleared last so that the status update raised by this Clear sees the
            // detection state already reset. Otherwise it would still show the old detection
            // count.
            SelectedPoints.Clear();
            UpdateCalibratedAreaLabel(false);
            return Task.FromResult(Unit.Default);
        }

        private void UpdateRawImageMetrics(Bitmap? bitmap)
        {
            // The result is never below 1, even for a null bitmap or a zero-sized bitmap.
            RawImagePixelWidth = Math.Max(bitmap?.PixelSize.Width ?? 1, 1);
            RawImagePixelHeight = Math.Max(bitmap?.PixelSize.Height ?? 1, 1);
        }

        private void UpdateCalibratedImageMetrics(Bitmap? bitmap)
        {
            CalibratedImagePixelWidth = Math.Max(bitmap?.PixelSize.Width ?? 1, 1);
            CalibratedImagePixelHeight = Math.Max(bitmap?.PixelSize.Height ?? 1, 1);
        }

        private static bool TryGetImageCoordinate(Point clickPoint, Size imageSize, PixelSize bitmapSize, out Point imageCoord)
        {
            imageCoord = default;
            // Rejecting zero or negative sizes avoids dividing by zero in the scale below. The
            // click is ignored and no point is added.
            if (imageSize.Width <= 0 || imageSize.Height <= 0 || bitmapSize.Width <= 0 || bitmapSize.Height <= 0)
            {
                return false;
            }

            // Maps view coordinates to bitmap pixels. Example: a 1920 px wide bitmap shown 960
            // units wide gives scaleX = 2, so a click at X = 480 becomes pixel 960.
            var scaleX = bitmapSize.Width / imageSize.Width;
            var scaleY = bitmapSize.Height / imageSize.Height;

            // Clamping keeps the result inside the bitmap, from 0 to width - 1. A click on the far
            // edge therefore still yields a valid pixel.
            var pixelX = Math.Clamp(clickPoint.X * scaleX, 0, Math.Max(0, bitmapSize.Width - 1));
            var pixelY = Math.Clamp(clickPoint.Y * scaleY, 0, Math.Max(0, bitmapSize.Height - 1));
            imageCoord = new Point(pixelX, pixelY);
            return true;
        }

        private async Task<Unit> LoadCalibration()
        {
            var window = GetStorageHostWindow();
            if (window == null)
            {
                return Unit.Default;
            }

            var storageProvider = window.StorageProvider;
            var results = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Carregar Calibração da Câmera",
                SuggestedFileName = "calibration.npz",
                AllowMultiple = false
            });

            if (results == null || results.Count == 0)
            {
                return Unit.Default;
            }

            var path = results[0].Path.LocalPath;
            try
            {
                var loaded = await CameraService.LoadCalibrationAsync(path);
                // The label is refreshed before checking the result. A rejected file still leaves
                // the label matching whatever state the service now reports.
                UpdateCalibratedAreaLabel(CameraService.IsCalibrated());

                if (!loaded)
                {
                    // O arquivo foi feito com outra correção da lente e não vale para a imagem atual.
                    PointsErrorDialog.Message = "Esta calibração foi feita com outra correção da lente (ou sem correção) e não " +
                                                "vale para a imagem atual. Refaça a calibração de 9 pontos.";
                    PointsErrorDialog.Open();
                    return Unit.Default;
                }

                // Mostra o tamanho da calibração carregada (informação gravada no arquivo).
                var loadedSize = CalibrationSizes.FirstOrDefault(size =>
                    size.SizeMm == CameraService.LastCalibrationSizeMm);

                // A size that is absent or not in the list keeps the current selection.
                if (loadedSize != null)
                {
                    SelectedCalibrationSize = loadedSize;
                }
            }
            catch (Exception exception)
            {
                return Unit.Default;
            }

            return Unit.Default;
        }

        private async Task<Unit> SaveCalibration()
        {
            var window = GetStorageHostWindow();
            if (window == null)
            {
                return Unit.Default;
            }

            var storageProvider = window.StorageProvider;
            var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Salvar Calibração da Câmera",
                DefaultExtension = "npz",
                SuggestedFileName = "calibration.npz",
                ShowOverwritePrompt = true
            });

            if (result == null)
            {
                return Unit.Default;
            }

            var path = result.Path.LocalPath;
            try
            {
                await CameraService.SaveCalibrationAsync(path);
            }
            catch (Exception exception)
            {
                PointsErrorDialog.Message = $"Não foi possível salvar a calibração: {exception.Message}";
                PointsErrorDialog.Open();
                return Unit.Default;
            }

            return Unit.Default;
        }

        /// <summary>
        /// Janela mais adequada para hospedar o diálogo de armazenamento: a janela ativa
        /// quando houver, ou em último caso a principal.
        /// </summary>
        private static Window? GetStorageHostWindow()
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return null;
            }

            // The active window is preferred, and the main window is used when none is active.
            // Null is returned outside a classic desktop lifetime.
            return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
        }

        /// <summary>
        /// Pergunta o tamanho do gabarito ao operador e, se confirmado, abre o gabarito desse tamanho na área
        /// de trabalho.
        /// </summary>
        private async Task OpenCalibrationTemplate()
        {
            var selectedSize = await AskCalibrationSize(TemplateSizeDialog);
            if (selectedSize == null)
            {
                return;
            }

            // The file opened is the one for SelectedCalibrationSize, which AskCalibrationSize has
            // just set to the chosen size.
            OpenCalibrationTemplateInWorkspace();
        }

        /// <summary>
        /// Mostra o diálogo com a lista de tamanhos de gabarito, selecionando o tamanho atual antes de abrir.
        /// Devolve o tamanho escolhido (já gravado em <see cref="SelectedCalibrationSize"/>) ou null se cancelado.
        /// </summary>
        private async Task<CalibrationSize?> AskCalibrationSize(PopupDialogViewModel dialog)
        {
            // The current size is preselected, but SelectedCalibrationSize changes only when the
            // operator confirms with Ok and a CalibrationSize is chosen.
            dialog.SelectedOption = SelectedCalibrationSize;
            if (await dialog.OpenAsync() != PopupDialogResult.Ok ||
                dialog.SelectedOption is not CalibrationSize size)
            {
                return null;
            }

            SelectedCalibrationSize = size;
            return size;
        }

        /// <summary>
        /// Abre o gabarito de calibração do tamanho de <see cref="SelectedCalibrationSize"/> na área de trabalho
        /// da janela ativa: no Galvo quando ela estiver no modo galvanométrico, ou no Cartesiano.
        /// </summary>
        private void OpenCalibrationTemplateInWorkspace()
        {
            try
            {
                EnsureCalibrationTemplateFile();
                var templatePath = CalibrationSvgTempPath(SelectedCalibrationSize.SizeMm);
                // A template already open from the same temp path, compared case-insensitively, is
                // reused instead of being loaded a second time.
                var openSvg = UserSvgFiles.Instance.ListaSvgsUsuario
                                  .FirstOrDefault(svg => string.Equals(svg.OriginalSvgPath, templatePath,
                                      StringComparison.OrdinalIgnoreCase)) ??
                              LoadCenteredInArea(templatePath);

                if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                {
                    return;
                }

                var mainWindow = desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;

                // The Galvo view is tried first. If the window hosts neither view model, the
                // template is still written and loaded but not selected anywhere.
                if (mainWindow?.DataContext is GalvoViewModel galvo)
                {
                    galvo.GoToSvgView.Execute();
                    galvo.SvgViewModel.SelectedSvg = openSvg;
                    return;
                }

                if (mainWindow?.DataContext is CartesianViewModel cartesian)
                {
                    cartesian.GoToSvgView.Execute();
                    cartesian.SvgViewModel.SelectedSvg = openSvg;
                }
            }
            catch (Exception exception)
            {
            }
        }

        /// <summary>
        /// Abre o gabarito centralizado na área de trabalho, forçando a centralização de SVGs ao abrir só
        /// enquanto carrega o gabarito e restaurando a preferência de quem usa o app logo em seguida.
        /// </summary>
        private static SvgModuleFacade LoadCenteredInArea(string svgPath)
        {
            var galvoSettings = Globals.UserSettings.GalvoSettings;
            var previousCenteringSetting = galvoSettings.CentralizarSvgAoAbrir;
            galvoSettings.CentralizarSvgAoAbrir = true;
            try
            {
                return UserSvgFiles.Instance.LoadSvgFile(svgPath, Globals.CurrentMachineTypeEnum);
            }
            finally
            {
                // The user's centring preference is restored even when loading throws.
                galvoSettings.CentralizarSvgAoAbrir = previousCenteringSetting;
            }
        }

        private void EnsureCalibrationTemplateFile()
        {
            // Every size is rewritten on each call, not only the selected one. File.Create
            // truncates any existing copy, and a size without an embedded asset is skipped.
            foreach (var size in CalibrationSizes)
            {
                var tempPath = CalibrationSvgTempPath(size.SizeMm);
                var directory = Path.GetDirectoryName(tempPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var uri = CalibrationSvgAssetUri(size.SizeMm);
                if (!AssetLoader.Exists(uri))
                {
                    continue;
                }

                using var stream = AssetLoader.Open(uri);
                using var output = File.Create(tempPath);
                stream.CopyTo(output);
            }
        }

    }

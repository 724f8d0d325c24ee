/*
 * Lets the user edit object templates, store them as JSON files and test them live against the
 * objects the camera is tracking. A template can have a size rule, a shape rule and a captured
 * contour. Each tracking batch is stored in `_latestTrackedObjects` and then `RefreshAll` runs.
 * Edits to the form and changes to the captured contour trigger `RefreshAll` too. `RefreshAll`
 * chooses `DetectedObject` first, because the measurement, list, score and overlay steps that
 * follow all read it. To capture a contour, the code pauses detection, hit-tests the user's
 * strokes through the camera service, and turns the chosen contours into an `ObjectShapeTemplate`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CameraDLL.Models;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.Conveyor;
using DorleLix.Modules.Shared.ViewModels;

using System.Text.Json;
using Path = System.IO.Path;
namespace DorleLix.Modules.Shared.Components.ObjectTemplateManager;

/// <summary>
/// Holds three kinds of state. The editable form fields feed `CurrentSizeCriteria` and the shape
/// properties. The latest tracking batch feeds the evaluation. The template list mirrors the JSON
/// files in the templates folder.
/// </summary>
public class ObjectTemplateManagerViewModel : ViewModelBase
{
      /// <summary>
      /// Pixel width of every score bar's track. A bar's width and its threshold marker are the
      /// value clamped to 0..1 times this width. For example, a score of 0.5 gives a 66 px bar.
      /// </summary>
      public const double ShapeScoreTrackWidth = 132;

      private readonly ICameraService _cameraService;
      private readonly ICameraTrackingService _trackingService;
      /// <summary>
      /// Set in the constructor to ApplicationData/DorleLix/ObjectTemplates. Each template is one
      /// file in it, named after the sanitized template name plus ".json".
      /// </summary>
      private readonly string _templatesDirectoryPath;
      private const string TemplatesDirectoryName = "ObjectTemplates";
      /// <summary>
      /// Backs `LiveImage` with the detection image stream, delivered on the UI thread. The value
      /// stays null until the first frame arrives.
      /// </summary>
      private readonly ObservableAsPropertyHelper<Bitmap?> _liveImage;
      /// <summary>
      /// Handle returned by `RequestStream` while the screen is open. Disposing it releases the
      /// detection stream. The field is cleared to null so the next open requests a new one.
      /// </summary>
      private IDisposable? _detectionStream;
      /// <summary>
      /// Replaced on every tracking batch, with a null batch stored as an empty array. Every
      /// refresh filters and ranks this list again, so a form edit takes effect without waiting for
      /// a new frame.
      /// </summary>
      private IReadOnlyList<TrackedObject> _latestTrackedObjects = Array.Empty<TrackedObject>(); // tudo que a câmera viu, antes de aplicar qualquer filtro
      /// <summary>
      /// Key of the last group overlay sent to the camera service. It starts as null, so the first
      /// overlay update is always sent, even when it is the empty key.
      /// </summary>
      private string? _lastGroupOverlayKey;
      /// <summary>
      /// The two size-mode strings are the UI text and also the value `SizeMode` is compared
      /// against. `IsSimilarityMode` and `IsRangeMode` check for equality with them.
      /// </summary>
      private const string SizeModeSimilarity = "Semelhança com o alvo (%)";
      private const string SizeModeRange = "Faixa de tamanho (mm)";

      // Valores gravados em expectedShape no JSON (texto legível e igual ao formulário)
      public const string ShapeNone = "Nenhum";
      public const string ShapeCircle = "Círculo";
      // Círculos calculados pelo serviço (Hough): opera sobre círculos calculados, não sobre
      // contornos da máscara.
      public const string ShapeCircleHough = "Círculo (Hough)";
      public const string ShapeRectangle = "Retângulo";
      public const string ShapeTriangle = "Triângulo";

      // Contorno capturado na própria imagem. Não é formato de primitiva:
      // compara a silhueta inteira por exemplar.
      public const string ShapeCustomContour = "Contorno personalizado";

      // Texto da UI -> valor do JSON.
      private static string ShapeToValue(string display) => display switch
      {
            ShapeCircle => "circle",
            ShapeCircleHough => "circle_hough",
            ShapeRectangle => "rectangle",
            ShapeTriangle => "triangle",
            ShapeCustomContour => "custom",
            _ => "none"
      };

      // Proposta de threshold por formato, aplicada ao trocar de formato.
      private static float DefaultThresholdForShape(string display) => display switch
      {
            ShapeRectangle => 0.85f,
            ShapeCircle => 0.75f,
            ShapeCircleHough => 0.75f,
            ShapeTriangle => 0.75f,
            _ => 0.75f
      };

      // Valor do JSON -> texto da UI. Valor desconhecido cai em "Nenhum".
      private static string ShapeFromValue(string? value) => value switch
      {
            "circle" => ShapeCircle,
            "circle_hough" => ShapeCircleHough,
            "rectangle" => ShapeRectangle,
            "triangle" => ShapeTriangle,
            "custom" => ShapeCustomContour,
            _ => ShapeNone
      };

      /// <summary>
      /// Latest detection frame pushed by the camera service. It is read through the
      /// `ObservableAsPropertyHelper` built in the constructor.
      /// </summary>
      public Bitmap? LiveImage => _liveImage.Value;

      /// <summary>
      /// Assigned only by `RefreshDetectedObjectSelection`. It holds the object the user picked, or
      /// the best template match, or the largest object when no criteria are active. All
      /// measurement and score panels read it.
      /// </summary>
      [Reactive] public TrackedObject? DetectedObject { get; private set; }
      /// <summary>
      /// Size of `DetectedObject` in mm, with width as the longer side. These three values drop to
      /// 0 when the object has no calibrated measurement.
      /// </summary>
      [Reactive] public double DetectedWidthMm { get; private set; }
      [Reactive] public double DetectedHeightMm { get; private set; }
      [Reactive] public double DetectedAreaMm2 { get; private set; }
      [Reactive] public string DetectionStatusText { get; private set; } = "Aguardando detecção...";

      /// <summary>
      /// Form fields bound to the editor. The numeric ones are nullable because an input can be
      /// empty. Readers treat null as 0, or as 0.80 for the similarity threshold.
      /// </summary>
      [Reactive] public string TemplateName { get; set; } = string.Empty;
      [Reactive] public double? TemplateWidthMm { get; set; } = 0;
      [Reactive] public double? TemplateHeightMm { get; set; } = 0;
      [Reactive] public float? SimilarityThreshold { get; set; } = 0.80f;
      [Reactive] public string SizeMode { get; set; } = SizeModeSimilarity;
      [Reactive] public double? MinWidthMm { get; set; } = 0;
      [Reactive] public double? MaxWidthMm { get; set; } = 0;
      [Reactive] public double? MinHeightMm { get; set; } = 0;
      [Reactive] public double? MaxHeightMm { get; set; } = 0;

      /// <summary>
      /// Options for the size-mode picker, in the order they are shown. The selected string is
      /// stored back in `SizeMode`.
      /// </summary>
      public IReadOnlyList<string> SizeModeOptions { get; } = [SizeModeSimilarity, SizeModeRange];

      /// <summary>
      /// Computed from `SizeMode` and has no notification of its own. The `SizeMode` subscription
      /// in the constructor raises it by hand.
      /// </summary>
      public bool IsSimilarityMode => SizeMode == SizeModeSimilarity;
      public bool IsRangeMode => SizeMode == SizeModeRange;

      // Contorno personalizado: forma e similaridade vêm da silhueta capturada, então os
      // campos de tamanho ficam ocultos nos dois modos. Os valores digitados são preservados.
      public bool ShowSimilarityFields => IsSimilarityMode && !IsCustomContourShape;
      /// <summary>
      /// Range inputs are shown only in range mode and never in custom-contour mode. The typed
      /// values stay in the fields either way.
      /// </summary>
      public bool ShowRangeFields => IsRangeMode && !IsCustomContourShape;

      // Critério de formato junto do gabarito de tamanho. None: qualquer contorno passa no gate de formato.
      // O formato usa o valor de texto da UI; ao gravar, passa por ShapeToValue (texto→JSON).
      [Reactive] public string ExpectedShape { get; set; } = ShapeNone;

      // Um threshold por formato, não um para todos: a escala de score muda por algoritmo.
      [Reactive] public float? ShapeMatchThreshold { get; set; } = 0.75f;

      // Parâmetros do método "Círculo (Hough)"; null = o consumidor aplica o default.
      [Reactive] public int? HoughCircleSensitivity { get; set; } = 1;

      /// <summary>
      /// Parameter for the Hough circle method. A null value is passed on unchanged through
      /// `CurrentHoughOverrides`.
      /// </summary>
      [Reactive] public double? HoughDp { get; set; }

      // Distância mínima entre centros.
      [Reactive] public int? HoughMinDist { get; set; }

      /// <summary>
      /// Hough parameter with the same null-means-default rule as the others in
      /// `CurrentHoughOverrides`.
      /// </summary>
      [Reactive] public int? HoughParam1 { get; set; }

      // Raio mínimo/máximo da janela de busca.
      [Reactive] public int? HoughMinRadius { get; set; }

      /// <summary>
      /// Upper radius limit of the Hough search window. It is passed through
      /// `CurrentHoughOverrides` like the other Hough fields.
      /// </summary>
      [Reactive] public int? HoughMaxRadius { get; set; }

      // Snapshot dos campos efetivamente preenchidos na UI; a aplicação dos defaults
      // é responsabilidade do consumidor.
      public CircleHoughOverrides CurrentHoughOverrides => new(
            HoughDp,
            HoughMinDist,
            HoughParam1,
            HoughMinRadius,
            HoughMaxRadius);

      /// <summary>
      /// Entries for the shape picker. Each entry is one of the display constants that
      /// `ShapeToValue` and `ShapeFromValue` convert to and from JSON.
      /// </summary>
      public IReadOnlyList<string> ExpectedShapeOptions { get; } =
            [ShapeNone, ShapeCircle, ShapeCircleHough, ShapeRectangle, ShapeTriangle, ShapeCustomContour];

      // Valor usado na avaliação: contorno personalizado é um formato à parte (silhueta
      // capturada), nunca uma primitiva do serviço, e conta como "none".
      public string ExpectedShapeValue => IsCustomContourShape ? ShapeToValue(ShapeNone) : ShapeToValue(ExpectedShape);
      /// <summary>
      /// Unlike `ExpectedShapeValue`, this keeps "custom", so the JSON file records custom-contour
      /// mode. For example, custom mode evaluates as "none" but is saved as "custom".
      /// </summary>
      public string PersistedShapeValue => ShapeToValue(ExpectedShape);
      // Contorno personalizado não é formato de primitiva: usa o bloco da silhueta, não o slider de formato.
      public bool HasShapeCriterion => ExpectedShape != ShapeNone && !IsCustomContourShape;

      // Slider de cobertura e avisos específicos valem para o modo "Círculo (Hough)".
      public bool IsCircleShape => ExpectedShape == ShapeCircleHough;
      // Formato feito da própria imagem: a silhueta capturada carrega tudo e os dois grupos
      // de tamanho saem do preview.
      public bool IsCustomContourShape => ExpectedShape == ShapeCustomContour;
      /// <summary>
      /// The slider label changes only for the Hough circle mode, where the threshold is read as
      /// minimum edge coverage.
      /// </summary>
      public string ShapeThresholdLabel => IsCircleShape ? "Cobertura mínima" : "Correspondência";
      public string ShapeThresholdTip => IsCircleShape
            ? "Quanto da volta do círculo precisa ter borda de verdade na imagem. É o que descarta círculo que o Hough acha onde não existe: eles ficam baixos (0,2 a 0,5), um círculo inteiro fica acima de 0,9. Abaixe para aceitar a peça parcialmente tapada."
            : "Semelhança mínima entre o contorno detectado e o formato escolhido.";

      /// <summary>
      /// Null-safe views of the form fields. An empty width or height counts as 0, which fails
      /// validation. An empty threshold counts as 0.80.
      /// </summary>
      private double TemplateWidthMmValue => TemplateWidthMm ?? 0;
      private double TemplateHeightMmValue => TemplateHeightMm ?? 0;
      private float SimilarityThresholdValue => SimilarityThreshold ?? 0.80f;
      /// <summary>
      /// Outputs of `UpdateDetectedMeasurements` for the current `DetectedObject`. They are
      /// recomputed on every refresh.
      /// </summary>
      [Reactive] public double CurrentAreaSimilarity { get; private set; }
      [Reactive] public double CurrentSimilarity { get; private set; }
      [Reactive] public bool CurrentTemplateMatches { get; private set; }
      /// <summary>
      /// Target area in mm². For example, 40 × 20 gives 800. It is 0 when either side is missing or
      /// not positive, so the area ratio has nothing to compare against.
      /// </summary>
      public double TemplateAreaMm2 =>
            TemplateWidthMmValue > 0 && TemplateHeightMmValue > 0
            ? TemplateWidthMmValue * TemplateHeightMmValue
            : 0;

      /// <summary>
      /// Brushes shared by the list rows and bars. The default brush marks rows when no criterion
      /// is active, the match brush marks passing rows, and the rejected brush marks failing rows.
      /// The score brushes colour the expected, neutral and below-threshold bars.
      /// </summary>
      private static readonly IBrush DefaultObjectBrush = new SolidColorBrush(Color.Parse("#00C853"));
      private static readonly IBrush TemplateMatchBrush = new SolidColorBrush(Color.Parse("#00BCD4"));
      private static readonly IBrush ShapeScoreBrush = new SolidColorBrush(Color.Parse("#7A8699"));
      private static readonly IBrush ShapeScoreExpectedBrush = new SolidColorBrush(Color.Parse("#00BCD4"));
      private static readonly IBrush ShapeScoreBelowThresholdBrush = new SolidColorBrush(Color.Parse("#E53935"));
      private static readonly IBrush RejectedObjectBrush = new SolidColorBrush(Color.Parse("#E53935"));

      /// <summary>
      /// Critério de tamanho do template na interface: semelhança com o alvo ou faixa mínima/máxima.
      /// Vira ObjectTemplateSizeCriteria na hora de salvar e de avaliar a detecção, então o que o
      /// usuário vê e o que é gravado no JSON passam pelo mesmo caminho.
      /// </summary>
      public ObjectTemplateSizeCriteria CurrentSizeCriteria => IsCustomContourShape
            ? ObjectTemplateSizeCriteria.BySimilarity(0, 0, SimilarityThresholdValue)
            : IsRangeMode
            ? ObjectTemplateSizeCriteria.ByRange(MinWidthMm ?? 0, MaxWidthMm ?? 0, MinHeightMm ?? 0, MaxHeightMm ?? 0)
            : ObjectTemplateSizeCriteria.BySimilarity(TemplateWidthMmValue, TemplateHeightMmValue, SimilarityThresholdValue);

      /// <summary>
      /// Initial text only. The first call to `UpdateDetectedMeasurements` overwrites it with a
      /// description of the criteria that are actually active.
      /// </summary>
      [Reactive] public string TemplateBoundsText { get; private set; } = "Nenhum template ativo - todos os objetos aparecem.";

      [Reactive] public string ObjectPanelHintText { get; private set; } = "Nenhum critério - todos os objetos aparecem. Clique num objeto para inspecioná-lo.";
      /// <summary>
      /// Drives three things: requesting or releasing the detection stream, cancelling an open
      /// capture, and the value of `ShouldRelaxDetection`.
      /// </summary>
      [Reactive] public bool IsScreenOpen { get; set; }
      /// <summary>
      /// Se o serviço de detecção pode voltar ao piso baixo (praticamente sem filtro).
      /// </summary>
      public Func<bool>? CanRelaxDetection { get; set; }
      /// <summary>
      /// True only while the screen is open and the callback allows it, or when no callback is set.
      /// It is raised in the size-field subscription, which also watches `IsScreenOpen`.
      /// </summary>
      public bool ShouldRelaxDetection => IsScreenOpen && (CanRelaxDetection?.Invoke() ?? true);
      /// <summary>
      /// Setting it runs `ApplySelectedTemplate`, which copies the template into the form. It also
      /// takes part in `HasCurrentTemplateCriteria`: without a selected template, no object is
      /// chosen as the target.
      /// </summary>
      [Reactive] public ObjectTemplate? SelectedTemplate { get; set; }
      /// <summary>
      /// Filled by `LoadTemplatesAsync` with the newest files first. Each change also recomputes
      /// the editor mode through `CollectionChanged`.
      /// </summary>
      public ObservableCollection<ObjectTemplate> Templates { get; } = [];
      /// <summary>
      /// Rows of the in-area object list. `ReconcileObjectRows` updates this collection in place
      /// instead of replacing it.
      /// </summary>
      public ObservableCollection<DetectedObjectSummary> DetectedObjectsInCalibrationArea { get; } = [];
      /// <summary>
      /// One fixed row per score the service reports. There is no Hough row: `ShapeScoreKind` maps
      /// "circle_hough" to the circle row.
      /// </summary>
      public ObservableCollection<ShapeScoreRow> CurrentObjectShapeScores { get; } =
      [
            new ShapeScoreRow(ShapeCircle, ShapeToValue(ShapeCircle)),
            new ShapeScoreRow(ShapeRectangle, ShapeToValue(ShapeRectangle)),
            new ShapeScoreRow(ShapeTriangle, ShapeToValue(ShapeTriangle))
      ];

      /// <summary>
      /// Manual pick from the list. If the picked object is missing from a frame, selection falls
      /// back to automatic but the id is kept, so inspection resumes when the object reappears.
      /// </summary>
      [Reactive] public int? PickedObjectUniqueId { get; private set; }

      public bool CanPickCurrentObject => true;

      /// <summary>
      /// True only when the picked id is found among the in-area objects of the latest batch.
      /// </summary>
      [Reactive] public bool IsInspectingPickedObject { get; private set; }

      /// <summary>
      /// Size rows for the current object card. `EnsureSizeRows` rebuilds them only when the set of
      /// labels changes.
      /// </summary>
      public ObservableCollection<ShapeScoreRow> CurrentObjectSizeRows { get; } = [];
      [Reactive] public bool HasCurrentObjectSizeRows { get; private set; }
      [Reactive] public string CurrentObjectVerdictText { get; private set; } = string.Empty;
      [Reactive] public bool HasCurrentObjectVerdict { get; private set; }
      [Reactive] public string EmptyCriteriaHintText { get; private set; } = string.Empty;
      [Reactive] public bool HasEmptyCriteriaHint { get; private set; }
      [Reactive] public IBrush CurrentObjectVerdictBrush { get; private set; } = Brushes.Gray;
      [Reactive] public bool HasCurrentObjectShapeScores { get; private set; }
      [Reactive] public string CurrentObjectTitle { get; private set; } = "Nenhum objeto";
      [Reactive] public string CurrentObjectSizeText { get; private set; } = "-";
      [Reactive] public string CurrentObjectShapeNoticeText { get; private set; } = string.Empty;
      [Reactive] public bool HasCurrentObjectShapeNotice { get; private set; }
      /// <summary>
      /// Fixed explanation text. The filtering it describes is done by
      /// `GetTrackedObjectsInsideCalibrationArea`.
      /// </summary>
      public string CalibrationAreaNoticeText => "Somente objetos dentro da área filtrada pela calibração entram na avaliação do template.";

      public ReactiveCommand<Unit, Unit> SaveTemplateCommand { get; }
      public ReactiveCommand<Unit, Unit> DeleteTemplateCommand { get; }
      public ReactiveCommand<Unit, Unit> ClearPickedObjectCommand { get; }
      public ReactiveCommand<Unit, Unit> DeselectTemplateCommand { get; }
      /// <summary>
      /// Raised for user-facing messages, such as validation failures, save and delete results, and
      /// capture errors.
      /// </summary>
      public event Action<string>? ToastRequested;
      /// <summary>
      /// Raised after `ApplySelectedTemplate` has copied a template into the form, or with null
      /// when the selection is cleared.
      /// </summary>
      public event Action<ObjectTemplate?>? SelectedTemplateChanged;
      /// <summary>
      /// Raised on every change that affects evaluation: editor fields, the selected template, and
      /// the captured contour.
      /// </summary>
      public event Action? TemplateStateChanged;

      /// <summary>
      /// Throws if either service is null. A non-blank `initialTemplateName` is selected once the
      /// first load finishes.
      /// </summary>
      public ObjectTemplateManagerViewModel(ICameraService cameraService, ICameraTrackingService trackingService, string? initialTemplateName = null)
      {
            _cameraService = cameraService ?? throw new ArgumentNullException(nameof(cameraService));
            _trackingService = trackingService ?? throw new ArgumentNullException(nameof(trackingService));
            // The templates folder lives under the user's roaming application data, in a
            // "DorleLix" subfolder.
            var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleLix");
            _templatesDirectoryPath = Path.Combine(appDataFolder, TemplatesDirectoryName);


            // Frames are moved to the UI thread before they update `LiveImage`, because bound
            // views read it there.
            _liveImage = _cameraService.DetectionImageStream
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .ToProperty(this, x => x.LiveImage);

            // Tracking batches are handled on the UI thread, so `OnTrackedObjectsUpdated` can
            // safely change the bound collections.
            _trackingService.TrackedObjectsStream
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(OnTrackedObjectsUpdated);

            // O stream de detecção é pedido ao abrir a tela e liberado ao fechá-la.
            this.WhenAnyValue(x => x.IsScreenOpen)
                  .Subscribe(isOpen =>
                  {
                        if (isOpen)
                        {
                              // `??=` prevents a second request if `IsScreenOpen` reports true
                              // again while a stream is already held.
                              _detectionStream ??= _cameraService.RequestStream(StreamType.Detection);
                        }
                        else
                        {
                              // Releasing the stream and clearing the field returns to the closed
                              // state, so the next open requests a fresh stream.
                              _detectionStream?.Dispose();
                              _detectionStream = null;
                        }
                  });

            // `WhenAnyValue` also emits the current values once when subscribed. This runs an
            // initial refresh. After that, every change to name, size target, shape or sensitivity
            // re-evaluates the live objects.
            this.WhenAnyValue(
                        x => x.TemplateName,
                        x => x.TemplateWidthMm,
                        x => x.TemplateHeightMm,
                        x => x.SimilarityThreshold,
                        x => x.ExpectedShape,
                        x => x.ShapeMatchThreshold,
                        x => x.HoughCircleSensitivity)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(_ => OnTemplateEditorChanged());

            // Parâmetros do Hough: ignora o valor inicial e reavalia a cada mudança.
            this.WhenAnyValue(
                        x => x.HoughDp,
                        x => x.HoughMinDist,
                        x => x.HoughParam1,
                        x => x.HoughMinRadius,
                        x => x.HoughMaxRadius)
                  .Skip(1)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(_ => OnTemplateEditorChanged());

            // `IsScreenOpen` is part of this list only so that `ShouldRelaxDetection` is raised
            // when the screen opens or closes. The computed mode flags and the criteria have no
            // notifications of their own.
            this.WhenAnyValue(x => x.SizeMode, x => x.MinWidthMm, x => x.MaxWidthMm, x => x.MinHeightMm, x => x.MaxHeightMm, x => x.IsScreenOpen)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(_ =>
                  {
                        this.RaisePropertyChanged(nameof(IsSimilarityMode));
                        this.RaisePropertyChanged(nameof(IsRangeMode));
                        this.RaisePropertyChanged(nameof(ShowSimilarityFields));
                        this.RaisePropertyChanged(nameof(ShowRangeFields));
                        this.RaisePropertyChanged(nameof(CurrentSizeCriteria));
                        this.RaisePropertyChanged(nameof(ShouldRelaxDetection));
                        OnTemplateEditorChanged();
                  });

            // Ao trocar o formato, aplica o threshold conhecido do formato escolhido.
            this.WhenAnyValue(x => x.ExpectedShape)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(shape =>
                  {
                        // Any shape change replaces the threshold with that shape's proposed
                        // value. For example, choosing "Retângulo" proposes 0.85 and the other
                        // shapes propose 0.75. The properties raised below are computed from
                        // `ExpectedShape` and need explicit notifications.
                        ShapeMatchThreshold = DefaultThresholdForShape(shape);
                        this.RaisePropertyChanged(nameof(HasShapeCriterion));
                        this.RaisePropertyChanged(nameof(IsCircleShape));
                        this.RaisePropertyChanged(nameof(ShapeThresholdLabel));
                        this.RaisePropertyChanged(nameof(ShapeThresholdTip));
                        this.RaisePropertyChanged(nameof(IsCustomContourShape));
                        this.RaisePropertyChanged(nameof(HasShapeTemplate));
                        this.RaisePropertyChanged(nameof(IsGroupShapeTemplate));
                        this.RaisePropertyChanged(nameof(ShowSimilarityFields));
                        this.RaisePropertyChanged(nameof(ShowRangeFields));
                        this.RaisePropertyChanged(nameof(ExpectedShapeValue));
                        this.RaisePropertyChanged(nameof(PersistedShapeValue));
                  });

            // This also fires once with the initial null. In that case `ApplySelectedTemplate`
            // only refreshes and raises its events.
            this.WhenAnyValue(x => x.SelectedTemplate)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(ApplySelectedTemplate);

            // Runs before the command assignments below. It assigns the capture commands and
            // registers the subscriptions that depend on them.
            InitializeShapeCapture();
            // Registers editor-mode tracking after the form defaults are in place, so the first
            // mode computed is "Creating".
            InitializeEditorMode();

            // Save and delete are async commands. While a save or delete is running, the command
            // cannot start again.
            SaveTemplateCommand = ReactiveCommand.CreateFromTask(SaveTemplateAsync);
            DeleteTemplateCommand = ReactiveCommand.CreateFromTask(DeleteTemplateAsync);
            // Clearing the selection runs `ApplySelectedTemplate(null)` through the subscription.
            // The form keeps its values.
            DeselectTemplateCommand = ReactiveCommand.Create(() => { SelectedTemplate = null; });
            // Returns the object list to automatic choice and re-evaluates at once, without
            // waiting for the next frame.
            ClearPickedObjectCommand = ReactiveCommand.Create(() =>
            {
                  PickedObjectUniqueId = null;
                  RefreshAll();
            });

            // The load is started but not awaited, so `Templates` fills after the constructor
            // returns. A blank name means no preselection.
            _ = LoadTemplatesAsync(string.IsNullOrWhiteSpace(initialTemplateName) ? null : initialTemplateName);
      }

      /// <summary>
      /// Area is raised first because `TemplateAreaMm2` is computed. Then the live objects are
      /// re-evaluated, and listeners are told that the template state changed.
      /// </summary>
      private void OnTemplateEditorChanged()
      {
            this.RaisePropertyChanged(nameof(TemplateAreaMm2));
            RefreshAll();
            TemplateStateChanged?.Invoke();
      }

      /// <summary>
      /// The entry point for every tracking batch. It stores the list and re-runs the whole
      /// evaluation.
      /// </summary>
      private void OnTrackedObjectsUpdated(IReadOnlyList<TrackedObject> trackedObjects)
      {
            _latestTrackedObjects = trackedObjects ?? Array.Empty<TrackedObject>();
            RefreshAll();
      }

      /// <summary>
      /// The order matters. Selection sets `DetectedObject`, and measurements compute
      /// `CurrentTemplateMatches` from it. The list marks the selected row. The score card reuses
      /// `DetectedWidthMm`. The group overlay runs last.
      /// </summary>
      private void RefreshAll()
      {
            RefreshDetectedObjectSelection();
            UpdateDetectedMeasurements();
            UpdateDetectedObjectsSummary();
            UpdateCurrentObjectShapeScores();
            UpdateGroupOverlay();
      }

      /// <summary>
      /// O objeto escolhido na lista "em foco" qualifica o template para salvar e é o
      /// alvo da detecção. Sem escolha manual, os critérios atuais continuam valendo.
      /// </summary>
      private void RefreshDetectedObjectSelection()
      {
            // Only objects inside the calibrated area can be chosen. With none there,
            // `DetectedObject` is cleared and the picked id is kept.
            var trackedObjects = GetTrackedObjectsInsideCalibrationArea(_latestTrackedObjects).ToList();
            if (trackedObjects.Count == 0)
            {
                  DetectedObject = null;
                  return;
            }

            // The picked id wins only while that object is still in the area. Otherwise selection
            // falls through to the automatic choice below.
            var picked = PickedObjectUniqueId is { } uniqueId
                  ? trackedObjects.FirstOrDefault(obj => obj.UniqueId == uniqueId)
                  : null;
            IsInspectingPickedObject = picked is not null;
            if (picked is not null)
            {
                  DetectedObject = picked;
                  return;
            }

            // With active criteria, the result can be null when nothing passes. Without criteria,
            // the largest object by area is chosen, and a missing area counts as 0.
            DetectedObject = HasCurrentTemplateCriteria()
                  // FindBestMatchingTrackedObject já filtra por tamanho + forma e respeita formação de grupo.
                  ? FindBestMatchingTrackedObject(trackedObjects)
                  : trackedObjects.OrderByDescending(obj => obj.Area ?? 0).FirstOrDefault();
      }

      private void UpdateDetectedMeasurements()
      {
            // Without a calibrated measurement, all three mm values are set to 0 and the size
            // evaluation runs on 0 × 0.
            var hasMeasuredSize = TryGetObjectSizeMm(DetectedObject, out var width, out var height);

            DetectedWidthMm = hasMeasuredSize ? width : 0;
            DetectedHeightMm = hasMeasuredSize ? height : 0;
            DetectedAreaMm2 = hasMeasuredSize ? width * height : 0;

            var sizeCriteria = CurrentSizeCriteria;
            var sizeEvaluation = sizeCriteria.Evaluate(DetectedWidthMm, DetectedHeightMm);
            CurrentSimilarity = sizeEvaluation.Similarity;
            // Area ratio between the detected area and the template target area, each in mm².
            CurrentAreaSimilarity = ObjectSizeCalculator.CalculateRatio(DetectedAreaMm2, TemplateAreaMm2);
            // The size check is skipped when there is no editable size criterion. The shape and
            // contour checks always apply, and they pass on their own when inactive. For example,
            // in custom mode only the contour rejection decides the result.
            CurrentTemplateMatches = (!HasEditableSizeCriteria || (hasMeasuredSize && sizeEvaluation.Passes)) && PassesShapeCriterion(DetectedObject) && PassesShapeTemplateCriterion(DetectedObject);

            // Resumo e aviso descrevem o mesmo critério usado na avaliação dos objetos.
            TemplateBoundsText = HasEditableSizeCriteria
                  ? sizeCriteria.DescribeBounds()
                  : IsCustomContourShape && HasShapeTemplate
                  ? $"Gabarito de contorno: {ShapeTemplateSummary}"
                  : IsCustomContourShape
                  ? "Contorno personalizado ainda não capturado."
                  : HasShapeCriterion
                  ? $"Formato: {ExpectedShape}."
                  : "Nenhum critério - todos os objetos aparecem.";
            // The hint reuses the bounds text so the panel and the summary describe the same rule.
            ObjectPanelHintText = $"{TemplateBoundsText} Clique num objeto para inspecioná-lo.";
            // The verdict gets this same size evaluation, so the card and `CurrentTemplateMatches`
            // cannot disagree. The status text is built last because it reads
            // `CurrentTemplateMatches`.
            UpdateCurrentObjectVerdict(hasMeasuredSize, sizeEvaluation);
            DetectionStatusText = BuildDetectionStatusText(hasMeasuredSize);
      }

      /// <summary>
      /// Linha da lista "em foco": mostra a semelhança, mas também pinta e mostra o motivo
      /// quando o objeto reprova.
      /// </summary>
      private void UpdateDetectedObjectsSummary()
      {
            // List rows are ordered by area, largest first, with a missing area counting as 0.
            var trackedObjects = GetTrackedObjectsInsideCalibrationArea(_latestTrackedObjects)
                  .OrderByDescending(obj => obj.Area ?? 0)
                  .ToList();

            // IDs que passam pelo template, para apontar quais formam o alvo
            var targetIds = HasCurrentTemplateCriteria()
                  ? FindTargetMembers(trackedObjects)
                        .Where(member => member.UniqueId.HasValue)
                        .Select(member => member.UniqueId!.Value)
                        .ToHashSet()
                  : [];

            var desired = new List<DetectedObjectSummary>();
            foreach (var trackedObject in trackedObjects)
            {
                  // Rows need an id to be matched and a mm size to be shown. Without calibration
                  // `TryGetObjectSizeMm` fails, so the list stays empty.
                  if (trackedObject.UniqueId == null ||
                        !TryGetObjectSizeMm(trackedObject, out var widthMm, out var heightMm))
                  {
                        continue;
                  }

                  var hasSizeCriteria = HasEditableSizeCriteria;
                  var evaluation = CurrentSizeCriteria.Evaluate(widthMm, heightMm);
                  var shapeReject = DescribeShapeRejection(trackedObject);
                  var templateReject = DescribeShapeTemplateRejection(trackedObject);
                  // A row with no active criterion neither passes nor fails. `passes` stays false
                  // and the indicator uses the default brush instead of the rejected brush.
                  var hasAnyCriterion = hasSizeCriteria || HasShapeCriterion || HasShapeTemplate;
                  var sizePasses = !hasSizeCriteria || evaluation.Passes;
                  var passes = hasAnyCriterion && sizePasses && shapeReject == null && templateReject == null;
                  // Tamanho reprovado pontua e explica o tamanho; tamanho ok mira a forma.
                  var reasonText = hasAnyCriterion
                        ? sizePasses
                              ? shapeReject ?? templateReject ?? (hasSizeCriteria ? evaluation.Reason : string.Empty)
                              : evaluation.Reason
                        : string.Empty;
                  // Compared against `DetectedObject`, so the row being read in the card is tagged
                  // even when it was chosen automatically.
                  var isSelected = trackedObject.UniqueId == DetectedObject?.UniqueId;
                  var isTarget = trackedObject.UniqueId is { } targetUniqueId && targetIds.Contains(targetUniqueId);
                  var shapeSummaryText = BuildShapeSummaryText(trackedObject);

                  // Indicator and reason brushes follow the same pass result. When no criterion is
                  // active, the indicator uses the default brush and the reason text is empty.
                  desired.Add(new DetectedObjectSummary
                  {
                        UniqueId = trackedObject.UniqueId,
                        Title = BuildObjectTitle(trackedObject),
                        SizeText = $"{widthMm:F1} x {heightMm:F1} mm",
                        SimilarityText = BuildRowChipText(
                              trackedObject,
                              evaluation,
                              hasSizeCriteria,
                              isSelected,
                              isTarget),
                        ShapeSummaryText = shapeSummaryText,
                        HasShapeSummary = !string.IsNullOrEmpty(shapeSummaryText),
                        ReasonText = reasonText,
                        HasReason = !string.IsNullOrEmpty(reasonText),
                        PassesTemplate = passes,
                        IndicatorBrush = !hasAnyCriterion ? DefaultObjectBrush : (passes ? TemplateMatchBrush : RejectedObjectBrush),
                        ReasonBrush = passes ? TemplateMatchBrush : RejectedObjectBrush,
                        IsSelected = isSelected,
                        IsTarget = isTarget
                  });
            }

            // Builds a fresh desired list each time, then applies it to the bound collection
            // without recreating rows that survived.
            ReconcileObjectRows(desired);
      }

      /// <summary>
      /// Chip da linha: similaridade (ou score do gabarito de contorno), com marcas de
      /// estado. Sem nenhum estado, mostra só o valor.
      /// </summary>
      private string BuildRowChipText(
            TrackedObject trackedObject,
            TemplateSizeEvaluation evaluation,
            bool hasSizeCriteria,
            bool isSelected,
            bool isTarget)
      {
            // Size similarity is shown when a size rule exists, otherwise the contour score when a
            // captured contour is active. Both are shown as a whole-number percentage.
            var valueText = hasSizeCriteria
                  ? $"{evaluation.Similarity:P0}"
                  : HasShapeTemplate && trackedObject.ShapeTemplateScore is { } score
                        ? $"{score:P0}"
                        : null;
            // "alvo" takes precedence, so a selected row that is also a target shows only "alvo".
            var tag = isTarget ? "alvo" : isSelected ? "lendo" : null;

            // For example, "87%" with the tag "alvo" gives "87% · alvo". A value alone gives just
            // the value, and neither value nor tag gives "-".
            return (valueText, tag) switch
            {
                  (null, null) => "-",
                  (null, _) => tag!,
                  (_, null) => valueText,
                  _ => $"{valueText} · {tag}"
            };
      }

      /// <summary>
      /// Aplica a lista desejada na coleção preservando as linhas que já existem (mesmo
      /// UniqueId): a linha ganha os dados novos sem ser recriada.
      /// </summary>
      private void ReconcileObjectRows(IReadOnlyList<DetectedObjectSummary> desired)
      {
            // Positions before `target` are already final, so the search starts at `target`. For
            // example, existing [5,7,9] and desired [7,5]: 7 moves to 0, 5 is updated in place at
            // 1, and the extra 9 is removed from the end.
            var existing = DetectedObjectsInCalibrationArea;

            for (int target = 0; target < desired.Count; target++)
            {
                  var desiredItem = desired[target];
                  var found = -1;
                  // The id is the identity key. A desired row without an id would never be found
                  // and is always inserted.
                  if (desiredItem.UniqueId is { } desiredUniqueId)
                  {
                        for (int search = target; search < existing.Count; search++)
                        {
                              if (existing[search].UniqueId == desiredUniqueId)
                              {
                                    found = search;
                                    break;
                              }
                        }
                  }

                  if (found < 0)
                  {
                        // An id not found from this position on is new, so it is inserted where it
                        // belongs, pushing later rows down.
                        existing.Insert(target, desiredItem);
                        continue;
                  }

                  if (found != target)
                  {
                        // `Move` keeps the same row object instead of removing and re-adding it,
                        // so a row's bindings survive a reorder.
                        existing.Move(found, target);
                  }

                  // The existing row takes the new values in place.
                  existing[target].CopyFrom(desiredItem);
            }

            // Whatever is left past the desired count belongs to objects that are no longer
            // listed.
            while (existing.Count > desired.Count)
            {
                  existing.RemoveAt(existing.Count - 1);
            }
      }

      /// <summary>
      /// Fills the score card for `DetectedObject`. It uses the mm size that
      /// `UpdateDetectedMeasurements` has already computed during this refresh.
      /// </summary>
      private void UpdateCurrentObjectShapeScores()
      {
            var trackedObject = DetectedObject;
            // An object counts as having scores when the service sent at least one of the three
            // shape scores.
            var hasScores = trackedObject != null && TryGetShapeScores(trackedObject, out _);
            // Contour-template rows are updated first and on their own. They do not depend on the
            // primitive scores.
            UpdateShapeTemplateScoreRows(trackedObject);
            HasCurrentObjectShapeScores = hasScores;
            CurrentObjectTitle = trackedObject == null ? "Nenhum objeto" : BuildObjectTitle(trackedObject);
            // Reuses the measurement from earlier in `RefreshAll`. A 0 width or height shows "-".
            CurrentObjectSizeText = DetectedWidthMm > 0 && DetectedHeightMm > 0
                  ? $"{DetectedWidthMm:F1} x {DetectedHeightMm:F1} mm"
                  : "-";
            // Com "Círculo (Hough)" a leitura tende a 100%; o aviso explica por que.
            CurrentObjectShapeNoticeText = trackedObject == null
                  ? "Posicione um objeto na área calibrada para ler o formato."
                  : hasScores
                        ? IsCircleShape
                              ? "Com \"Círculo (Hough)\" a detecção trabalha sobre círculos calculados, então a leitura tende a 100%. Use \"Círculo\" para pontuar a circularidade do contorno real."
                              : string.Empty
                        : "Este objeto não trouxe leitura de formato do serviço de detecção.";
            HasCurrentObjectShapeNotice = !string.IsNullOrEmpty(CurrentObjectShapeNoticeText);

            // A marca do formato esperado e a barra pintada indicam qual leitura importa.
            float threshold = ShapeMatchThreshold ?? 0;
            // An empty threshold counts as 0, which hides the marker and makes any score count as
            // at or above the threshold.
            foreach (var row in CurrentObjectShapeScores)
            {
                  var score = hasScores ? GetShapeScore(trackedObject!, row.ShapeValue) : 0;
                  // Goes through `ShapeScoreKind`, so the Hough mode highlights the circle row.
                  var isExpected = HasShapeCriterion
                        && row.ShapeValue == ShapeScoreKind(ExpectedShapeValue);

                  row.Score = score;
                  row.ScoreText = hasScores ? $"{score:P0}" : "-";
                  // Bar length is proportional to the clamped score. For example, 0.6 gives 0.6 ×
                  // 132 = 79.2 px.
                  row.BarWidth = hasScores ? Math.Clamp(score, 0, 1) * ShapeScoreTrackWidth : 0;
                  row.IsExpected = isExpected;
                  row.ShowThreshold = isExpected && threshold > 0;
                  // The margin is always computed. `ShowThreshold` decides whether the marker is
                  // drawn.
                  row.ThresholdMargin = new Thickness(Math.Clamp(threshold, 0, 1) * ShapeScoreTrackWidth, 0, 0, 0);
                  // Only the expected row is coloured by the threshold. The other rows keep the
                  // neutral brush.
                  row.BarBrush = !isExpected
                        ? ShapeScoreBrush
                        : (score >= threshold ? ShapeScoreExpectedBrush : ShapeScoreBelowThresholdBrush);
            }
      }

      /// <summary>Relê os templates salvos, mantendo a seleção pelo nome.</summary>
      public Task LoadAsync() => LoadTemplatesAsync();

      /// <summary>Inspeciona o último objeto selecionado na lista; sem seleção, volta ao automático.</summary>
      public void ApplySelectedIds(System.Collections.IList selectedItems)
      {
            // Uses the last selected row. An empty selection gives null and returns to automatic
            // choice.
            PickedObjectUniqueId = selectedItems.OfType<DetectedObjectSummary>().LastOrDefault()?.UniqueId;
            RefreshAll();
      }

      /// <summary>
      /// `ReactiveCommand.Execute` returns a cold observable, so `Subscribe` is what actually runs
      /// the command.
      /// </summary>
      public void ClearSelection() => ClearPickedObjectCommand.Execute().Subscribe();

      /// <summary>
      /// Summaries without an id cannot be picked and are ignored.
      /// </summary>
      public void PickDetectedObject(DetectedObjectSummary? summary)
      {
            if (summary?.UniqueId is null)
            {
                  return;
            }

            // Clicar no objeto já inspecionado devolve o controle automático.
            PickedObjectUniqueId = PickedObjectUniqueId == summary.UniqueId ? null : summary.UniqueId;
            RefreshAll();
      }

      /// <summary>
      /// Linhas do card do objeto atual: um par estimado/gabarito/tolerância por critério,
      /// com a barra no padrão das barras de correspondência de formato.
      /// </summary>
      private void UpdateCurrentObjectVerdict(bool hasSize, TemplateSizeEvaluation evaluation)
      {
            // Builds the object card's verdict and size rows from the same evaluation
            // `UpdateDetectedMeasurements` computed.
            var criteria = CurrentSizeCriteria;
            var hasSizeCriteria = HasEditableSizeCriteria;
            var hasAnyCriterion = hasSizeCriteria || HasShapeCriterion || (IsCustomContourShape && HasShapeTemplate);

            // Exits early when there is no object, no criterion, or a size rule with no
            // measurement. All of these clear the card instead of reporting a failure.
            if (DetectedObject == null || !hasAnyCriterion || (hasSizeCriteria && !hasSize))
            {
                  // Nada a avaliar é preenchimento pela metade, não falha: a linha fica vazia
                  // em vez de dizer "Fora do template".
                  HasCurrentObjectVerdict = false;
                  HasCurrentObjectSizeRows = false;
                  CurrentObjectVerdictText = string.Empty;
                  CurrentObjectSizeRows.Clear();
                  // For example, an object is measured in range mode but the minimums are empty:
                  // the hint asks to fill the range. Custom mode without a capture asks for a
                  // capture. An unmeasured object gets no hint.
                  EmptyCriteriaHintText = DetectedObject == null
                        ? string.Empty
                        : IsCustomContourShape
                        ? "Capture o contorno da peça para avaliar os objetos."
                        : !hasSize
                        ? string.Empty
                        : criteria.Mode == TemplateSizeMode.Range
                        ? "Preencha a faixa de tamanho acima para avaliar este objeto."
                        : "Preencha largura e altura do alvo acima para avaliar este objeto.";
                  // The hint flag follows the text, so an empty hint hides its block.
                  HasEmptyCriteriaHint = EmptyCriteriaHintText.Length > 0;
                  return;
            }

            HasEmptyCriteriaHint = false;
            HasCurrentObjectVerdict = true;

            // Forma não dispensa tamanho (nem o contrário): o resultado é a conjunção.
            var sizePasses = !hasSizeCriteria || evaluation.Passes;
            var shapeReject = DescribeShapeRejection(DetectedObject);
            var templateReject = DescribeShapeTemplateRejection(DetectedObject);
            var passes = sizePasses && shapeReject == null && templateReject == null;

            // Size failures are reported before shape failures. When size passes and the result is
            // still a failure, one of the two shape reasons is non-null.
            CurrentObjectVerdictText = passes
                  ? "Dentro do template."
                  : !sizePasses
                  ? evaluation.Reason
                  : shapeReject ?? templateReject!;
            CurrentObjectVerdictBrush = passes ? TemplateMatchBrush : RejectedObjectBrush;

            // Without a size rule there is nothing to chart, so the size rows are removed.
            if (!hasSizeCriteria)
            {
                  CurrentObjectSizeRows.Clear();
            }
            else if (criteria.Mode == TemplateSizeMode.Range)
            {
                  BuildRangeSizeRows(criteria);
            }
            else
            {
                  BuildSimilaritySizeRow(criteria, evaluation);
            }

            // Shows the size block only when rows were built.
            HasCurrentObjectSizeRows = CurrentObjectSizeRows.Count > 0;
      }

      /// <summary>
      /// A similarity row: bar and marker share the 0..1 scale. The bar turns to the
      /// below-threshold brush when similarity is under the minimum.
      /// </summary>
      private void BuildSimilaritySizeRow(ObjectTemplateSizeCriteria criteria, TemplateSizeEvaluation evaluation)
      {
            var row = EnsureSizeRows("Semelhança")[0];
            var minimum = criteria.SimilarityThreshold;
            row.Score = evaluation.Similarity;
            row.ScoreText = $"{evaluation.Similarity:P0}";
            row.BarWidth = Math.Clamp(evaluation.Similarity, 0, 1) * ShapeScoreTrackWidth;
            row.IsExpected = true;
            row.ShowThreshold = minimum > 0;
            row.ThresholdMargin = new Thickness(Math.Clamp(minimum, 0, 1) * ShapeScoreTrackWidth, 0, 0, 0);
            row.BarBrush = evaluation.Similarity >= minimum ? ShapeScoreExpectedBrush : ShapeScoreBelowThresholdBrush;
      }

      /// <summary>
      /// Width is checked against the long-side limits and height against the short-side limits,
      /// because the measured width is always the longer side.
      /// </summary>
      private void BuildRangeSizeRows(ObjectTemplateSizeCriteria criteria)
      {
            var rows = EnsureSizeRows("Largura", "Altura");
            FillRangeRow(rows[0], DetectedWidthMm, criteria.MinLongMm, criteria.MaxLongMm);
            FillRangeRow(rows[1], DetectedHeightMm, criteria.MinShortMm, criteria.MaxShortMm);
      }

      /// <summary>
      /// Gráfico de faixa: o score é o tamanho medido e o gabarito vira limite. O preenchimento
      /// segue a régua do máximo (máx. = borda direita), na mesma escala da marca do mínimo.
      /// </summary>
      private static void FillRangeRow(ShapeScoreRow row, double valueMm, double minMm, double maxMm)
      {
            // For example, min 20, max 40 and value 30 give a bar of 30/40 × 132 = 99 px and a
            // marker at 66 px, and the row passes. A value of 45 is clamped to a full bar and
            // fails.
            var passes = valueMm >= minMm && valueMm <= maxMm;
            row.Score = valueMm;
            row.ScoreText = $"{valueMm:F1} mm";
            row.BarWidth = maxMm > 0 ? Math.Clamp(valueMm / maxMm, 0, 1) * ShapeScoreTrackWidth : 0;
            row.IsExpected = true;
            // The marker appears only when both limits are set, because its position is min
            // divided by max.
            row.ShowThreshold = maxMm > 0 && minMm > 0;
            row.ThresholdMargin = new Thickness(
                  maxMm > 0 ? Math.Clamp(minMm / maxMm, 0, 1) * ShapeScoreTrackWidth : 0, 0, 0, 0);
            row.BarBrush = passes ? ShapeScoreExpectedBrush : ShapeScoreBelowThresholdBrush;
      }

      /// <summary>
      /// Keeps the existing rows when the labels already match, so updates change values in place.
      /// Switching between similarity and range rebuilds them.
      /// </summary>
      private IReadOnlyList<ShapeScoreRow> EnsureSizeRows(params string[] labels)
      {
            if (CurrentObjectSizeRows.Count != labels.Length
                  || !CurrentObjectSizeRows.Select(r => r.Label).SequenceEqual(labels))
            {
                  CurrentObjectSizeRows.Clear();
                  foreach (var label in labels)
                  {
                        CurrentObjectSizeRows.Add(new ShapeScoreRow(label, "size"));
                  }
            }

            return CurrentObjectSizeRows;
      }

      /// <summary>
      /// For example, id 12 that is moving gives "Objeto ID 12 M", stopped gives " P", and unknown
      /// motion adds no suffix.
      /// </summary>
      private static string BuildObjectTitle(TrackedObject trackedObject) =>
            trackedObject.UniqueId is { } uniqueId
                  ? $"Objeto ID {uniqueId}{(trackedObject.IsMoving is { } isMoving ? (isMoving ? " M" : " P") : string.Empty)}"
                  : "Objeto detectado";

      /// <summary>
      /// Fails only when all three scores are missing. A single missing score reads as 0.
      /// </summary>
      private static bool TryGetShapeScores(TrackedObject trackedObject, out (double Circle, double Rectangle, double Triangle) scores)
      {
            scores = default;
            if (trackedObject.ShapeCircleScore == null
                  && trackedObject.ShapeRectangleScore == null
                  && trackedObject.ShapeTriangleScore == null)
            {
                  return false;
            }

            scores = (
                  trackedObject.ShapeCircleScore ?? 0,
                  trackedObject.ShapeRectangleScore ?? 0,
                  trackedObject.ShapeTriangleScore ?? 0);
            return true;
      }

      /// <summary>
      /// Normalizes through `ShapeScoreKind`, so "circle_hough" reads the circle score. Unknown
      /// kinds score 0.
      /// </summary>
      private static double GetShapeScore(TrackedObject trackedObject, string shapeValue) => ShapeScoreKind(shapeValue) switch
      {
            "circle" => trackedObject.ShapeCircleScore ?? 0,
            "rectangle" => trackedObject.ShapeRectangleScore ?? 0,
            "triangle" => trackedObject.ShapeTriangleScore ?? 0,
            _ => 0
      };

      /// <summary>
      /// Círculo e Círculo (Hough) compartilham o mesmo score; o resumo agrupa os dois em vez
      /// de pôr a mesma nota em duas colunas.
      /// </summary>
      internal static string ShapeScoreKind(string shapeValue) =>
            shapeValue == "circle_hough" ? "circle" : shapeValue;

      /// <summary>
      /// Empty when the object has no shape scores, so the list hides that line.
      /// </summary>
      private static string BuildShapeSummaryText(TrackedObject trackedObject)
      {
            if (!TryGetShapeScores(trackedObject, out var s))
            {
                  return string.Empty;
            }

            return $"círc {s.Circle:P0}  ret {s.Rectangle:P0}  tri {s.Triangle:P0}";
      }



      /// <summary>
      /// A null template leaves the form as it is. Non-null values are copied field by field, and
      /// each copy fires the reactive subscriptions above.
      /// </summary>
      private void ApplySelectedTemplate(ObjectTemplate? template)
      {
            if (template != null)
            {
                  TemplateName = template.Name;
                  // Any stored mode other than Range is shown as the similarity mode.
                  SizeMode = template.SizeMode == TemplateSizeMode.Range ? SizeModeRange : SizeModeSimilarity;
                  TemplateWidthMm = template.TargetWidthMm;
                  TemplateHeightMm = template.TargetHeightMm;
                  SimilarityThreshold = template.SimilarityThreshold;
                  MinWidthMm = template.MinWidthMm;
                  MaxWidthMm = template.MaxWidthMm;
                  MinHeightMm = template.MinHeightMm;
                  MaxHeightMm = template.MaxHeightMm;
                  // Texto legível na UI; o JSON mantém o valor (circle/rectangle/triangle/none).
                  ExpectedShape = ShapeFromValue(template.ExpectedShape);
                  ShapeMatchThreshold = template.ShapeMatchThreshold;
                  HoughCircleSensitivity = template.HoughCircleSensitivity;
                  HoughDp = template.HoughDp;
                  HoughMinDist = template.HoughMinDist;
                  HoughParam1 = template.HoughParam1;
                  HoughMinRadius = template.HoughMinRadius;
                  HoughMaxRadius = template.HoughMaxRadius;
                  ShapeTemplate = template.ShapeTemplate;
                  if (template.ShapeTemplate is { } loaded)
                  {
                        // The mirrored flag is read before the threshold is set. Setting
                        // `ShapeTemplateThreshold` synchronously runs `ApplyShapeTemplateOptions`,
                        // which would write the form's old mirrored value into the loaded
                        // template.
                        var loadedMirrored = loaded.AllowMirrored;
                        ShapeTemplateThreshold = loaded.ScoreThreshold;
                        AllowMirroredShape = loadedMirrored;
                  }
                  this.RaisePropertyChanged(nameof(HasShapeTemplate));
                  UpdateShapeTemplateSummary();
                  WarnIfShapeTemplateUnsupported(template);
            }

            // Runs even for null, so clearing the selection re-evaluates the objects without a
            // target.
            RefreshAll();

            SelectedTemplateChanged?.Invoke(template);
            TemplateStateChanged?.Invoke();
      }

      /// <summary>
      /// Validation depends on the mode: custom contour needs a capture, range needs positive
      /// minimums, and similarity needs a target size and a threshold within 0..1.
      /// </summary>
      private async Task SaveTemplateAsync()
      {
            if (string.IsNullOrWhiteSpace(TemplateName))
            {
                  ToastRequested?.Invoke("Informe um nome para o template.");
                  return;
            }

            if (IsCustomContourShape)
            {
                  // O gabarito vive na silhueta capturada; salvar sem ele gravaria um template
                  // que reprova todos os objetos.
                  if (!HasShapeTemplate)
                  {
                        ToastRequested?.Invoke("Capture o contorno da peça antes de salvar (botão \"Capturar\").");
                        return;
                  }
            }
            else if (IsRangeMode)
            {
                  // Both minimums must be positive, and each maximum must be at least its minimum.
                  // For example, min width 20 with max width 0 is refused.
                  if ((MinWidthMm ?? 0) <= 0 || (MinHeightMm ?? 0) <= 0)
                  {
                        ToastRequested?.Invoke("Informe a largura e a altura mínimas.");
                        return;
                  }
                  if ((MaxWidthMm ?? 0) < (MinWidthMm ?? 0) || (MaxHeightMm ?? 0) < (MinHeightMm ?? 0))
                  {
                        ToastRequested?.Invoke("O tamanho máximo não pode ser menor que o mínimo.");
                        return;
                  }
            }
            else
            {
                  // A similarity target needs both sides positive. An empty field counts as 0 and
                  // fails here.
                  if (TemplateWidthMmValue <= 0 || TemplateHeightMmValue <= 0)
                  {
                        ToastRequested?.Invoke("Informe largura e altura validas.");
                        return;
                  }

                  if (SimilarityThresholdValue < 0 || SimilarityThresholdValue > 1)
                  {
                        ToastRequested?.Invoke("A similaridade deve ficar entre 0 e 1.");
                        return;
                  }
            }

            try
            {
                  // Creates the folder the first time. When it already exists, this does nothing.
                  Directory.CreateDirectory(_templatesDirectoryPath);

                  var sizeCriteria = CurrentSizeCriteria;
                  // In custom mode the range fields are saved as 0, and the targets come from a
                  // zero similarity criterion. `SizeMode` still records the mode picker.
                  // `ShapeTemplate` is saved only when a captured contour exists in custom mode.
                  var template = new ObjectTemplate
                  {
                        Name = TemplateName.Trim(),
                        SizeMode = IsRangeMode ? TemplateSizeMode.Range : TemplateSizeMode.Similarity,
                        // Com critério de contorno valem 0: o alvo por similaridade não existe nesse modo.
                        TargetWidthMm = (float)sizeCriteria.ReferenceLongMm,
                        TargetHeightMm = (float)sizeCriteria.ReferenceShortMm,
                        SimilarityThreshold = SimilarityThresholdValue,
                        MinWidthMm = IsCustomContourShape ? 0 : (float)(MinWidthMm ?? 0),
                        MaxWidthMm = IsCustomContourShape ? 0 : (float)(MaxWidthMm ?? 0),
                        MinHeightMm = IsCustomContourShape ? 0 : (float)(MinHeightMm ?? 0),
                        MaxHeightMm = IsCustomContourShape ? 0 : (float)(MaxHeightMm ?? 0),
                        ExpectedShape = PersistedShapeValue,
                        // Sem valor, usa o threshold proposto para o formato atual.
                        ShapeMatchThreshold = ShapeMatchThreshold ?? DefaultThresholdForShape(ExpectedShape),
                        HoughCircleSensitivity = HoughCircleSensitivity,
                        HoughDp = HoughDp,
                        HoughMinDist = HoughMinDist,
                        HoughParam1 = HoughParam1,
                        HoughMinRadius = HoughMinRadius,
                        HoughMaxRadius = HoughMaxRadius,
                        // Só "custom" persiste o gabarito: nas outras abas ele fica na memória.
                        ShapeTemplate = HasShapeTemplate ? ShapeTemplate : null,
                        CreatedAt = DateTime.UtcNow,

                  };

                  // The file name comes from the sanitized name, so saving a name that sanitizes
                  // the same way overwrites that file. For example, "Peça/A" becomes "PeçaA.json",
                  // because '/' is an invalid file-name character.
                  var filePath = Path.Combine(_templatesDirectoryPath, SanitizeFileName(template.Name) + ".json");
                  var json = JsonSerializer.Serialize(template, new JsonSerializerOptions { WriteIndented = true });

                  // Writing and reloading are awaited before the toast, so the message appears
                  // only after the file is on disk and the list is refreshed.
                  await File.WriteAllTextAsync(filePath, json);
                  await LoadTemplatesAsync(selectedTemplateName: template.Name);
                  ToastRequested?.Invoke($"Template '{template.Name}' salvo.");
            }
            catch (Exception)
            {
                  // Any failure while creating the folder, serializing, writing or reloading ends
                  // up as this single generic message.
                  ToastRequested?.Invoke("Erro ao salvar template.");
            }
      }

      /// <summary>
      /// Deletes the selected template's file, located from its sanitized name, and then reloads
      /// the list.
      /// </summary>
      private async Task DeleteTemplateAsync()
      {
            if (SelectedTemplate == null)
            {
                  ToastRequested?.Invoke("Selecione um template para remover.");
                  return;
            }

            try
            {
                  // The path is rebuilt the same way `SaveTemplateAsync` builds it. A missing file
                  // is not an error.
                  var filePath = Path.Combine(_templatesDirectoryPath, SanitizeFileName(SelectedTemplate.Name) + ".json");
                  if (File.Exists(filePath))
                  {
                        File.Delete(filePath);
                  }


                  // Cleared before reloading so `LoadTemplatesAsync` finds no name to select
                  // again.
                  SelectedTemplate = null;
                  await LoadTemplatesAsync();
                  ToastRequested?.Invoke("Template removido.");
            }
            catch (Exception)
            {
                  ToastRequested?.Invoke("Erro ao remover template.");
            }
      }

      /// <summary>
      /// An explicit name takes precedence over the current selection when choosing what to
      /// reselect after the reload.
      /// </summary>
      private async Task LoadTemplatesAsync(string? selectedTemplateName = null)
      {
            var currentSelectionName = selectedTemplateName ?? SelectedTemplate?.Name;
            // Clearing and re-adding fires `CollectionChanged` for each change, which recomputes
            // the editor mode each time.
            Templates.Clear();

            // Without the folder there are no templates, so the selection is cleared.
            if (!Directory.Exists(_templatesDirectoryPath))
            {
                  SelectedTemplate = null;
                  return;
            }

            // Files are ordered by creation time, newest first.
            foreach (var filePath in Directory.GetFiles(_templatesDirectoryPath, "*.json")
                                                .OrderByDescending(File.GetCreationTimeUtc))
            {
                  // A file that cannot be read or parsed is skipped, so one bad file does not
                  // block the others.
                  try
                  {
                        var json = await File.ReadAllTextAsync(filePath);
                        var template = JsonSerializer.Deserialize<ObjectTemplate>(json);
                        if (template != null)
                        {
                              Templates.Add(template);
                        }
                  }
                  catch (Exception)
                  {
                  }
            }

            // Reselects by case-insensitive name. The match is a new instance from this load, so
            // `ApplySelectedTemplate` runs again.
            SelectedTemplate = string.IsNullOrWhiteSpace(currentSelectionName)
                  ? null
                  : Templates.FirstOrDefault(t => string.Equals(t.Name, currentSelectionName, StringComparison.OrdinalIgnoreCase));
      }





      /// <summary>
      /// For a single-piece template, the best candidate. For a group template, one combined target
      /// built from all its members.
      /// </summary>
      public TrackedObject? FindBestMatchingTrackedObject(IReadOnlyList<TrackedObject> trackedObjects)
      {

            var targetMembers = FindTargetMembers(trackedObjects);
            if (targetMembers.Count == 0)
            {
                  return null;
            }
            // Non-group results hold at most one member, the top-ranked candidate.
            if (!IsGroupShapeTemplate)
            {
                  return targetMembers[0];
            }

            // A group is represented as one synthetic object built from its members.
            return CombineGroupTarget(targetMembers);
      }

      /// <summary>
      /// Peças do template atual, em ordem de relevância. Numa formação a N peças o alvo é o
      /// grupo: as N com melhor nota juntas. Compartilhado por FindBestMatchingTrackedObject
      /// (alvo único da inspeção) e pela faixa da grade (UpdateGroupOverlay), que têm de coincidir.
      /// </summary>
      private IReadOnlyList<TrackedObject> FindTargetMembers(IReadOnlyList<TrackedObject> trackedObjects)
      {
            // Nothing qualifies while no template is selected or the selected form has no
            // criterion.
            if (!HasCurrentTemplateCriteria() || trackedObjects == null)
            {
                  return Array.Empty<TrackedObject>();
            }

            var criteria = CurrentSizeCriteria;
            var hasSizeCriteria = HasEditableSizeCriteria;
            // Filters by area again, which does nothing extra when the list is already filtered.
            // Without a size rule each candidate gets a passing evaluation with similarity 1. An
            // unmeasurable object fails when a size rule exists. Candidates are ranked by contour
            // score or similarity, then similarity, then area.
            var matching = GetTrackedObjectsInsideCalibrationArea(trackedObjects)
                  .Select(obj => new
                  {
                        TrackedObject = obj,
                        Evaluation = !hasSizeCriteria
                              ? new TemplateSizeEvaluation(true, 1, string.Empty)
                              : (TryGetObjectSizeMm(obj, out var w, out var h) ? criteria.Evaluate(w, h) : new TemplateSizeEvaluation(false, 0, "Sem medida válida."))
                  })
                  .Where(x => x.Evaluation.Passes && PassesShapeCriterion(x.TrackedObject) && PassesShapeTemplateCriterion(x.TrackedObject))
                  // Gabarito de contorno: o score do candidato é o score medido por ele contra o gabarito.
                  .OrderByDescending(x => x.TrackedObject.ShapeTemplateScore ?? x.Evaluation.Similarity)
                  .ThenByDescending(x => x.Evaluation.Similarity)
                  .ThenByDescending(x => x.TrackedObject.Area ?? 0)
                  .Select(x => x.TrackedObject)
                  .ToList();

            // For a group, the size of the formation is the number of exemplars captured in the
            // template.
            if (IsGroupShapeTemplate)
            {
                  // Com menos candidatos que o esperado não há grupo: a lista fica vazia.
                  var expected = ShapeTemplate!.Exemplars.Count;
                  // For example, with 3 exemplars and 5 candidates the top 3 are taken. With only
                  // 2 candidates the result is empty.
                  return matching.Count < expected
                        ? Array.Empty<TrackedObject>()
                        : matching.Take(expected).ToList();
            }

            // Não-grupo: sem candidato não há alvo.
            return matching.Count == 0 ? Array.Empty<TrackedObject>() : new[] { matching[0] };
      }

      /// <summary>
      /// Similarity of any object against the current size criteria. It returns 0 when the object
      /// has no calibrated size.
      /// </summary>
      public double CalculateSimilarityForObject(TrackedObject obj)
      {
            if (!TryGetObjectSizeMm(obj, out var w, out var h)) return 0;
            return CurrentSizeCriteria.Evaluate(w, h).Similarity;
      }

      /// <summary>
      /// A null object never passes. Otherwise it passes when there is no shape rejection text.
      /// </summary>
      private bool PassesShapeCriterion(TrackedObject trackedObject) =>
            trackedObject != null && DescribeShapeRejection(trackedObject) == null;

      /// <summary>
      /// Critério de formato do template: o score da forma escolhida precisa bater no threshold
      /// definido pelo usuário. null = objeto aprovado; texto = por que foi rejeitado, usado pelo
      /// filtro e pela explicação na tela.
      /// </summary>
      private string? DescribeShapeRejection(TrackedObject trackedObject)
      {
            // Passes without a primitive criterion, with an empty or non-positive threshold, or
            // when the object brought no shape scores at all.
            if (!HasShapeCriterion || ShapeMatchThreshold is not { } threshold || threshold <= 0
                  || !TryGetShapeScores(trackedObject, out _))
            {
                  return null;
            }

            var score = GetShapeScore(trackedObject, ExpectedShapeValue);
            // For example, "Retângulo" with score 0.80 and threshold 0.85 gives "Retângulo 80% <
            // 85%.".
            return score >= threshold ? null : $"{ExpectedShape} {score:P0} < {threshold:P0}.";
      }

      /// <summary>
      /// Null when nothing is selected. Otherwise it shows the name currently in the form.
      /// </summary>
      public string? GetSelectedTemplateTargetLabel()
      {
            return SelectedTemplate != null ? $"Template: {TemplateName}" : null;
      }

      /// <summary>
      /// Limites da área esperada do objeto (px), calculados aqui porque só a tela conhece o
      /// calibrado. O mínimo é ajustado pelo fator de área do contorno do formato esperado.
      /// </summary>
      public (int MinPx, int MaxPx)? ComputeExpectedAreaPxBounds()
      {
            // Needs area bounds from the size criteria and a calibration polygon. Without either,
            // there are no pixel bounds.
            if (!CurrentSizeCriteria.TryGetAreaBoundsMm2(out var minAreaMm2, out var maxAreaMm2)
                  || !TryGetCalibrationPolygonMm(out var polygonMm) || polygonMm.Count == 0)
            {
                  return null;
            }

            // Escala por pixel a partir do centro do envelope.
            var cxMm = polygonMm.Average(p => p.X);
            var cyMm = polygonMm.Average(p => p.Y);
            try
            {
                  // Maps the polygon centre and the centre plus 1 mm on each axis into image
                  // coordinates to measure the local pixel scale.
                  var imageA = _cameraService.GetImageCoordinate(new PointCoordinates { X = cxMm, Y = cyMm });
                  var imageB = _cameraService.GetImageCoordinate(new PointCoordinates { X = cxMm + 1, Y = cyMm + 1 });
                  if (imageA?.X == null || imageA.Y == null || imageB?.X == null || imageB.Y == null)
                  {
                        return null;
                  }

                  var dxPx = Math.Abs(imageB.X.Value - imageA.X.Value);
                  var dyPx = Math.Abs(imageB.Y.Value - imageA.Y.Value);
                  // For example, 1 mm becoming 4 px horizontally and 5 px vertically gives 20 px²
                  // per mm², so 800 mm² maps to 16000 px.
                  var pxPerMm2 = dxPx * dyPx;
                  if (pxPerMm2 <= 0)
                  {
                        return null;
                  }

                  // The shape's area factor scales only the minimum. The maximum uses the raw
                  // area.
                  var factor = ObjectTemplateSizeCriteria.ContourAreaFactor(ExpectedShapeValue);
                  // The `int` casts drop the fractional pixels.
                  return ((int)(minAreaMm2 * factor * pxPerMm2), (int)(maxAreaMm2 * pxPerMm2));
            }
            catch (Exception)
            {
                  return null;
            }
      }

      /// <summary>
      /// Returns a lazy filter, so each enumeration checks the calibration again for every object.
      /// </summary>
      private IEnumerable<TrackedObject> GetTrackedObjectsInsideCalibrationArea(IEnumerable<TrackedObject>? trackedObjects)
      {
            if (trackedObjects == null) return Enumerable.Empty<TrackedObject>();

            var list = trackedObjects.ToList();
            if (list.Count == 0) return Enumerable.Empty<TrackedObject>();

            return list.Where(IsTrackedObjectInsideCalibrationArea);
      }

      /// <summary>
      /// Decides in mm: the object's centroid is converted to real coordinates and tested against
      /// the calibrated polygon.
      /// </summary>
      private bool IsTrackedObjectInsideCalibrationArea(TrackedObject trackedObject)
      {
            // Os objetos chegam em coordenadas de pixel; o tamanho real já é mostrado em
            // mm a partir do contorno calibrado. O filtro de área usa o mesmo critério.
            if (!TryGetCalibrationPolygonMm(out var polygonMm))
            {
                  // Sem calibração: nenhum objeto é filtrado.
                  return true;
            }

            // A centroid that cannot be converted excludes the object while calibration exists.
            if (!TryGetRealCoordinate(trackedObject.Centroid, out var x, out var y))
            {
                  return false;
            }

            return IsPointInPolygon(x, y, polygonMm);
      }

      /// <summary>
      /// Succeeds only when calibrated and the box has at least 3 points with both coordinates. Any
      /// exception counts as "no calibration".
      /// </summary>
      private bool TryGetCalibrationPolygonMm(out List<(double X, double Y)> polygonPoints)
      {
            polygonPoints = new List<(double X, double Y)>();
            try
            {
                  var calibrationInfo = _cameraService.GetCalibrationInfo();
                  if (calibrationInfo?.IsCalibrated != true)
                  {
                        return false;
                  }

                  var bounds = calibrationInfo.BoundingBox?.Mm;
                  if (bounds == null) return false;

                  polygonPoints = bounds
                        .Where(p => p.X.HasValue && p.Y.HasValue)
                        .Select(p => (p.X!.Value, p.Y!.Value))
                        .ToList();

                  return polygonPoints.Count >= 3;
            }
            catch (Exception)
            {
                  return false;
            }
      }

      /// <summary>
      /// Needs both pixel coordinates. Any conversion failure or missing value returns false with 0
      /// mm.
      /// </summary>
      private bool TryGetRealCoordinate(Point2D point, out double xMm, out double yMm)
      {
            xMm = 0;
            yMm = 0;
            if (point?.X == null || point.Y == null)
            {
                  return false;
            }

            try
            {
                  var real = _cameraService.GetRealCoordinate(new PointCoordinates { X = point.X, Y = point.Y });
                  if (real?.X == null || real.Y == null) return false;

                  xMm = real.X.Value;
                  yMm = real.Y.Value;
                  return true;
            }
            catch (Exception)
            {
                  return false;
            }
      }

      /// <summary>
      /// Needs at least 4 box corners and a calibrated camera. The corners are converted to mm
      /// before the sides are measured.
      /// </summary>
      private bool TryGetObjectSizeMm(TrackedObject? obj, out double widthMm, out double heightMm)
      {
            widthMm = 0;
            heightMm = 0;

            if (obj?.BoundingBox == null || obj.BoundingBox.Count < 4) return false;

            try
            {
                  if (!_cameraService.IsCalibrated()) return false;
            }
            catch (Exception)
            {
                  return false;
            }

            var realPoints = obj.BoundingBox.Take(4)
                  .Where(p => p != null && p.X.HasValue && p.Y.HasValue)
                  .Select(p =>
                  {
                        var coord = _cameraService.GetRealCoordinate(new PointCoordinates { X = p.X, Y = p.Y });
                        return (coord?.X ?? 0, coord?.Y ?? 0);
                  })
                  .ToList();

            if (realPoints.Count < 4) return false;

            // Opposite sides are averaged. For example, a box measuring 40 and 20 mm gives sides
            // 40 and 20, so width is 40 and height is 20. Width is always the longer side, so
            // rotation does not swap the values.
            var d1 = ObjectSizeCalculator.Distance(realPoints[0], realPoints[1]);
            var d2 = ObjectSizeCalculator.Distance(realPoints[2], realPoints[3]);
            var sideA = (d1 + d2) / 2.0;

            var d3 = ObjectSizeCalculator.Distance(realPoints[1], realPoints[2]);
            var d4 = ObjectSizeCalculator.Distance(realPoints[3], realPoints[0]);
            var sideB = (d3 + d4) / 2.0;

            widthMm = Math.Max(sideA, sideB);
            heightMm = Math.Min(sideA, sideB);

            return true;
      }

      /// <summary>
      /// Uses the form's current values, not the stored template, but only once some template is
      /// selected.
      /// </summary>
      private bool HasCurrentTemplateCriteria()
      {
            if (SelectedTemplate == null)
            {
                  return false;
            }

            return HasEditableSizeCriteria || HasShapeTemplate;
      }

      /// <summary>Critério de tamanho preenchido: similaridade com alvo > 0 ou faixa mínima > 0.</summary>
      public bool HasEditableSizeCriteria => !IsCustomContourShape && CurrentSizeCriteria.IsConfigured;

      /// <summary>
      /// Reports the first case that applies: no object, no measurement, no criteria, a failed
      /// match, then a match.
      /// </summary>
      private string BuildDetectionStatusText(bool hasMeasuredSize)
      {
            if (DetectedObject == null)
            {
                  return HasCurrentTemplateCriteria() ? "Nenhum objeto compatível com o template." : "Nenhum objeto detectado.";
            }

            if (!hasMeasuredSize)
            {
                  return "Objeto detectado, mas sem medida válida.";
            }

            if (!HasCurrentTemplateCriteria())
            {
                  return "Objeto detectado na câmera.";
            }

            if (!CurrentTemplateMatches)
            {
                  return "Objeto detectado, mas abaixo da similaridade.";
            }

            return "Template detectado no objeto atual.";
      }

      /// <summary>
      /// Even-odd ray casting: each polygon edge that crosses the horizontal line through the
      /// point, to its right, toggles `inside`.
      /// </summary>
      private static bool IsPointInPolygon(double px, double py, List<(double X, double Y)> polygon)
      {
            var inside = false;
            var count = polygon.Count;
            for (var i = 0; i < count; i++)
            {
                  var xi = polygon[i].X;
                  var yi = polygon[i].Y;
                  // The previous index wraps around, so the last vertex connects back to the
                  // first.
                  var previousIndex = (i - 1 + count) % count;
                  var xj = polygon[previousIndex].X;
                  var yj = polygon[previousIndex].Y;

                  // The straddle test excludes horizontal edges, which keeps the division
                  // non-zero. For example, in the square (0,0)-(10,10) the point (5,5) crosses
                  // only the right edge, so it is inside.
                  if ((yi > py) != (yj > py) &&
                        px < (xj - xi) * (py - yi) / (yj - yi) + xi)
                  {
                        inside = !inside;
                  }
            }

            return inside;
      }

      /// <summary>
      /// Removes every invalid file-name character, which depends on the platform. For example,
      /// "a:b" becomes "ab" on Windows. A name left blank becomes "template".
      /// </summary>
      private static string SanitizeFileName(string name)
      {
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = string.Concat(name.Split(invalidChars));
            return string.IsNullOrWhiteSpace(sanitized) ? "template" : sanitized;
      }

      // --- Modo de edição ---
      //
      // A tela deixa explícito se o próximo salvar cria algo novo ou mexe num template existente.
      // O modo deriva sempre da mesma verdade que SaveTemplateAsync usa - o nome no campo - para
      // a etiqueta nunca prometer o que o salvamento não faz.

      public enum TemplateEditorMode { Creating, Editing, Overwriting }

      /// <summary>
      /// Set by `UpdateEditorMode` together with the title, detail and button text shown in the
      /// editor header.
      /// </summary>
      [Reactive] public TemplateEditorMode EditorMode { get; private set; } = TemplateEditorMode.Creating;
      [Reactive] public string EditorModeTitle { get; private set; } = "Novo template";
      [Reactive] public string EditorModeDetail { get; private set; } = string.Empty;
      [Reactive] public string SaveButtonText { get; private set; } = "Criar template";

      public bool IsCreatingTemplate => EditorMode == TemplateEditorMode.Creating;
      public bool IsEditingTemplate => EditorMode == TemplateEditorMode.Editing;
      public bool IsOverwritingTemplate => EditorMode == TemplateEditorMode.Overwriting;

      /// <summary>
      /// Re-evaluates on every change to the name, the selection or the template list, because each
      /// of these can change which file a save would write.
      /// </summary>
      private void InitializeEditorMode()
      {
            this.WhenAnyValue(x => x.TemplateName, x => x.SelectedTemplate)
                  .Subscribe(_ => UpdateEditorMode());
            Templates.CollectionChanged += (_, _) => UpdateEditorMode();
      }

      private void UpdateEditorMode()
      {
            // Looks up a listed template whose file would be the same as the typed name's file,
            // ignoring case and surrounding spaces.
            var name = TemplateName?.Trim() ?? string.Empty;
            var existing = string.IsNullOrEmpty(name)
                  ? null
                  : Templates.FirstOrDefault(template => IsSameTemplateFile(template.Name, name));

            // Editing means that file is the selected template itself. A different existing
            // template with that name means overwriting. No match means creating.
            if (existing is not null && ReferenceEquals(existing, SelectedTemplate))
            {
                  EditorMode = TemplateEditorMode.Editing;
                  EditorModeTitle = "Editando template";
                  EditorModeDetail = $"\"{existing.Name}\" - salvar grava as alterações nele.";
                  SaveButtonText = "Salvar alterações";
            }
            else if (existing is not null)
            {
                  EditorMode = TemplateEditorMode.Overwriting;
                  EditorModeTitle = "Substituindo template";
                  EditorModeDetail = $"Já existe \"{existing.Name}\". Salvar grava POR CIMA dele - use outro nome para criar um novo.";
                  SaveButtonText = "Substituir template";
            }
            else
            {
                  EditorMode = TemplateEditorMode.Creating;
                  EditorModeTitle = "Novo template";
                  EditorModeDetail = SelectedTemplate is not null
                        ? $"Cópia de \"{SelectedTemplate.Name}\" com outro nome - o original não muda."
                        : "Salvar cria um template novo.";
                  SaveButtonText = "Criar template";
            }

            // The three flags are computed from `EditorMode` and have no notifications of their
            // own.
            this.RaisePropertyChanged(nameof(IsCreatingTemplate));
            this.RaisePropertyChanged(nameof(IsEditingTemplate));
            this.RaisePropertyChanged(nameof(IsOverwritingTemplate));
      }

      /// <summary>
      /// Uses the same sanitizing as the file name in `SaveTemplateAsync`, so the mode matches what
      /// a save would overwrite.
      /// </summary>
      private static bool IsSameTemplateFile(string first, string second) =>
            string.Equals(SanitizeFileName(first.Trim()), SanitizeFileName(second.Trim()), StringComparison.OrdinalIgnoreCase);

      // --- Captura do formato a partir da própria imagem ---
      // Durante a captura a detecção é pausada; a câmera continua rodando.

      public ObservableCollection<string> CaptureModes { get; } = [CaptureModeClick, CaptureModeBrush];

      /// <summary>Clicar seleciona; Pincel arrasta e varre<see cref="BrushRadiusPx"/> a cada ponto.</summary>
      [Reactive] public string CaptureMode { get; set; } = CaptureModeClick;

      /// <summary>
      /// Computed from `CaptureMode`. `InitializeShapeCapture` raises it when the mode changes.
      /// </summary>
      public bool IsBrushCapture => CaptureMode == CaptureModeBrush;

      /// <summary>
      /// The two capture-mode strings double as the picker entries and the values compared in
      /// `IsBrushCapture`.
      /// </summary>
      public const string CaptureModeClick = "Clicar";
      public const string CaptureModeBrush = "Pincel";

      /// <summary>
      /// True between `BeginShapeCapture` and confirm or cancel. `ApplyCaptureStroke` does nothing
      /// outside this state.
      /// </summary>
      [Reactive] public bool IsCapturingShape { get; private set; }

      /// <summary>Remover: o pincel desmarca em vez de marcar. Só vale no Pincel.</summary>
      [Reactive] public bool IsErasing { get; set; }

      /// <summary>Raio do pincel, em pixels da imagem da câmera.</summary>
      [Reactive] public double BrushRadiusPx { get; set; } = 12d;

      /// <summary>
      /// Contour indices from the service hit test. `UpdateCaptureStatus` sends them to the service
      /// to highlight while capturing.
      /// </summary>
      public ObservableCollection<int> CaptureSelection { get; } = [];
      [Reactive] public string CaptureStatusText { get; private set; } = string.Empty;
      /// <summary>
      /// The captured contour template. Kept in memory across shape changes, but counted only in
      /// custom mode.
      /// </summary>
      [Reactive] public ObjectShapeTemplate? ShapeTemplate { get; private set; }
      /// <summary>
      /// Needs custom mode and at least one exemplar. Choosing another shape hides the capture
      /// without discarding it.
      /// </summary>
      public bool HasShapeTemplate => IsCustomContourShape && ShapeTemplate is { HasExemplars: true };

      /// <summary>Vários exemplares = peça em grupo: reconhecida só como conjunto.</summary>
      public bool IsGroupShapeTemplate => HasShapeTemplate && ShapeTemplate!.IsGroup;
      [Reactive] public string ShapeTemplateSummary { get; private set; } = "Nenhum contorno capturado.";
      /// <summary>
      /// Default contour score threshold. It is copied into the captured template on confirm, on
      /// load and on every later change.
      /// </summary>
      [Reactive] public double ShapeTemplateThreshold { get; set; } = 0.8;
      [Reactive] public bool AllowMirroredShape { get; set; }
      /// <summary>
      /// Set only after the service accepted the imported image. It is cleared by
      /// `BackToCameraAsync`.
      /// </summary>
      [Reactive] public bool IsUsingStaticImage { get; private set; }
      [Reactive] public string StaticImageName { get; private set; } = string.Empty;

      /// <summary>
      /// Assigned in `InitializeShapeCapture`, which the constructor calls before returning.
      /// </summary>
      public ReactiveCommand<Unit, Unit> ImportStaticImageCommand { get; private set; } = null!;
      public ReactiveCommand<Unit, Unit> BackToCameraCommand { get; private set; } = null!;

      public ReactiveCommand<Unit, Unit> BeginShapeCaptureCommand { get; private set; } = null!;
      public ReactiveCommand<Unit, Unit> CancelShapeCaptureCommand { get; private set; } = null!;
      public ReactiveCommand<Unit, Unit> ConfirmShapeCaptureCommand { get; private set; } = null!;
      public ReactiveCommand<Unit, Unit> ClearCaptureSelectionCommand { get; private set; } = null!;
      public ReactiveCommand<Unit, Unit> ClearShapeTemplateCommand { get; private set; } = null!;

      /// <summary>
      /// Creates the capture commands and the subscriptions that keep the brush flag, the contour
      /// options and screen closing in sync.
      /// </summary>
      private void InitializeShapeCapture()
      {
            ImportStaticImageCommand = ReactiveCommand.CreateFromTask(ImportStaticImageAsync);
            BackToCameraCommand = ReactiveCommand.CreateFromTask(BackToCameraAsync);
            BeginShapeCaptureCommand = ReactiveCommand.Create(BeginShapeCapture);
            CancelShapeCaptureCommand = ReactiveCommand.Create(CancelShapeCapture);
            ConfirmShapeCaptureCommand = ReactiveCommand.Create(ConfirmShapeCapture);
            ClearCaptureSelectionCommand = ReactiveCommand.Create(ClearCaptureSelection);
            ClearShapeTemplateCommand = ReactiveCommand.Create(ClearShapeTemplate);

            this.WhenAnyValue(x => x.CaptureMode)
                  .Subscribe(_ => this.RaisePropertyChanged(nameof(IsBrushCapture)));

            // Opções do gabarito: aplicadas a cada mudança, ignorando o valor inicial.
            this.WhenAnyValue(x => x.ShapeTemplateThreshold, x => x.AllowMirroredShape)
                  .Skip(1)
                  .Subscribe(_ => ApplyShapeTemplateOptions());

            // Fechar a tela com a captura aberta cancela a captura (e retoma a detecção).
            this.WhenAnyValue(x => x.IsScreenOpen)
                  .Where(isOpen => !isOpen)
                  .Subscribe(_ =>
                  {
                        // Closing the screen mid-capture runs the same cancel path, which resumes
                        // detection.
                        if (IsCapturingShape)
                        {
                              CancelShapeCapture();
                        }
                  });
      }

      /// <summary>
      /// Needs a desktop window to host the file picker. Without one the import silently does
      /// nothing.
      /// </summary>
      private async Task ImportStaticImageAsync()
      {
            var window = GetStorageHostWindow();
            if (window == null) return;

            var storage = window.StorageProvider;
            var options = new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                  Title = "Abrir imagem para testar o gabarito",
                  AllowMultiple = false,
                  SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(Utils.Common.CaminhosDiretorios.CameraCaptures),
                  FileTypeFilter = new[]
                  {
                        new Avalonia.Platform.Storage.FilePickerFileType("Imagens")
                        {
                              Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff", "*.webp" }
                        }
                  }
            };

            // Cancelling the picker returns nothing, which ends the import without a message.
            var picked = await storage.OpenFilePickerAsync(options);
            if (picked == null || picked.Count == 0) return;

            // Only the first file is used, because the picker allows a single selection.
            var filePath = picked[0].Path.LocalPath;
            try
            {
                  // A rejected file shows a toast, and the static-image flags stay unchanged.
                  await _cameraService.SetStaticImageAsync(filePath);
            }
            catch (Exception)
            {
                  ToastRequested?.Invoke("Não foi possível abrir a imagem. Use um PNG, JPG ou BMP válido.");
                  return;
            }

            // State changes only after the service switched to the file.
            IsUsingStaticImage = true;
            StaticImageName = Path.GetFileName(filePath);
            ToastRequested?.Invoke($"Usando '{StaticImageName}' no lugar da câmera.");
      }

      /// <summary>
      /// Any open capture is cancelled first. Errors from clearing the image are ignored, and the
      /// flags are reset regardless.
      /// </summary>
      private async Task BackToCameraAsync()
      {
            if (IsCapturingShape)
            {
                  CancelShapeCapture();
            }
            try
            {
                  await _cameraService.ClearStaticImageAsync();
            }
            catch (Exception)
            {
            }

            IsUsingStaticImage = false;
            StaticImageName = string.Empty;
      }

      /// <summary>
      /// Janela que hospeda o seletor de arquivos: a janela em foco ou, sem ela, a principal.
      /// </summary>
      private static Avalonia.Controls.Window? GetStorageHostWindow()
      {
            // Only the classic desktop lifetime exposes windows. Other lifetimes return null.
            if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            {
                  return null;
            }

            return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
      }

      /// <summary>
      /// Refused in Hough mode, which has no real contour to capture. Otherwise it resets the
      /// selection and erasing, enters capture and pauses detection.
      /// </summary>
      private void BeginShapeCapture()
      {
            if (IsCircleShape)
            {
                  ToastRequested?.Invoke("Com \"Círculo (Hough)\" a detecção usa círculos calculados, não a borda da peça - não há contorno para capturar.");
                  return;
            }

            CaptureSelection.Clear();
            IsErasing = false;
            IsCapturingShape = true;
            _cameraService.PauseDetection();
            // Pushes the now empty selection to the service and shows the starting instruction.
            UpdateCaptureStatus();
      }

      /// <summary>
      /// Leaves capture without building a template. Detection resumes and the highlight is cleared
      /// through `UpdateCaptureStatus`.
      /// </summary>
      private void CancelShapeCapture()
      {
            IsCapturingShape = false;
            CaptureSelection.Clear();
            _cameraService.ResumeDetection();
            UpdateCaptureStatus();
      }

      private void ClearCaptureSelection()
      {
            CaptureSelection.Clear();
            UpdateCaptureStatus();
      }

      /// <summary>
      /// Drops the captured contour. The notification also refreshes the evaluation and the
      /// summary.
      /// </summary>
      private void ClearShapeTemplate()
      {
            ShapeTemplate = null;
            NotifyShapeTemplateChanged();
      }

      /// <summary>
      /// Um toque na tela (pontos em coordenadas da imagem). O Clicar usa um raio pequeno; o
      /// Pincel usa o raio do pincel e marca todos os contornos que a área varrida toca.
      /// </summary>
      public void ApplyCaptureStroke(IReadOnlyList<Avalonia.Point> points)
      {
            // Strokes outside capture mode, or strokes with no points, are ignored.
            if (!IsCapturingShape || points.Count == 0)
            {
                  return;
            }

            // Click mode uses a fixed 4 px radius. Brush mode uses `BrushRadiusPx`, and the
            // service is told which mode to apply.
            var hit = _cameraService.HitTestDetectionPoints(new ShapeHitTestPayload
            {
                  Points = points.Select(p => new PointCoordinates { X = p.X, Y = p.Y }).ToList(),
                  RadiusPx = IsBrushCapture ? BrushRadiusPx : 4d,
                  Mode = IsBrushCapture ? "brush" : "click"
            });

            // When every point fell outside the image, the stroke is reported instead of silently
            // doing nothing.
            if (hit.MappedPoints == 0 && hit.DroppedPoints > 0)
            {
                  ToastRequested?.Invoke("Esse ponto está fora da área da imagem.");
                  return;
            }

            // Erasing removes hit contours. Otherwise new hits are added. In click mode a second
            // touch removes a contour, while dragging the brush over a marked contour keeps it.
            foreach (var shapeHit in hit.Hits)
            {
                  if (IsErasing)
                  {
                        CaptureSelection.Remove(shapeHit.Index);
                  }
                  else if (!CaptureSelection.Contains(shapeHit.Index))
                  {
                        CaptureSelection.Add(shapeHit.Index);
                  }
                  else if (!IsBrushCapture)
                  {
                        // No modo Clicar, tocar de novo num contorno marcado o desmarca.
                        CaptureSelection.Remove(shapeHit.Index);
                  }
            }

            UpdateCaptureStatus();
      }

      /// <summary>
      /// Builds the template from the selected contours. A failure keeps capture open so the
      /// selection can be adjusted.
      /// </summary>
      private void ConfirmShapeCapture()
      {
            if (CaptureSelection.Count == 0)
            {
                  ToastRequested?.Invoke("Selecione ao menos um contorno na imagem.");
                  return;
            }

            // Sends the selected indices with 64 samples per contour and the current mirroring
            // option.
            var captured = _cameraService.CaptureShapeTemplate(new ShapeCapturePayload
            {
                  Indices = CaptureSelection.ToList(),
                  SampleCount = 64,
                  AllowMirrored = AllowMirroredShape
            });

            if (!captured.Succeeded)
            {
                  ToastRequested?.Invoke(DescribeCaptureError(captured.Error));
                  return;
            }

            // The mapped template takes the form's threshold and mirroring, so it matches what the
            // sliders show.
            ShapeTemplate = ShapeTemplateMapper.FromBridge(captured);
            // O gabarito capturado recebe as opções atuais do formulário.
            if (ShapeTemplate is not null)
            {
                  ShapeTemplate.ScoreThreshold = ShapeTemplateThreshold;
                  ShapeTemplate.AllowMirrored = AllowMirroredShape;
            }
            // Only a successful capture leaves capture mode, resumes detection and clears the
            // selection.
            IsCapturingShape = false;
            CaptureSelection.Clear();
            _cameraService.ResumeDetection();
            UpdateCaptureStatus();
            NotifyShapeTemplateChanged();

            // "px" means the contour was captured without calibration, so it stays in image
            // pixels.
            if (ShapeTemplate?.Unit == "px")
            {
                  ToastRequested?.Invoke("Contorno capturado SEM calibração: o gabarito fica em pixels e só vale enquanto a câmera não mudar de altura, zoom ou resolução.");
            }
            else
            {
                  ToastRequested?.Invoke($"Contorno capturado ({ShapeTemplate?.Exemplars.Count} peça(s)).");
            }
      }

      /// <summary>
      /// Maps service error codes to messages. Unknown or null codes get a generic message.
      /// </summary>
      private static string DescribeCaptureError(string? code) => code switch
      {
            "circle_mode" => "Com \"Círculo (Hough)\" a detecção usa círculos calculados, não a borda da peça - não há contorno para capturar.",
            "moving" => "A peça está se movendo. Espere ela parar: o borrão distorce o contorno e a distorção ficaria gravada no gabarito.",
            "touches_edge" => "A peça encosta no limite da área calibrada, onde a imagem é cortada. Mova-a para o meio da área e capture de novo.",
            "too_many" => "Selecione no máximo 8 contornos.",
            "no_selection" => "Selecione ao menos um contorno na imagem.",
            "degenerate" => "O contorno selecionado é pequeno demais para virar gabarito.",
            _ => "Não foi possível capturar o contorno."
      };

      /// <summary>
      /// Copies the form options into the current template. With no template there is nothing to
      /// update.
      /// </summary>
      private void ApplyShapeTemplateOptions()
      {
            if (ShapeTemplate is null)
            {
                  return;
            }

            ShapeTemplate.ScoreThreshold = ShapeTemplateThreshold;
            ShapeTemplate.AllowMirrored = AllowMirroredShape;
            NotifyShapeTemplateChanged();
      }

      /// <summary>
      /// `HasShapeTemplate` is computed and has no notification of its own, so it is raised here,
      /// followed by the summary and a full refresh.
      /// </summary>
      private void NotifyShapeTemplateChanged()
      {
            this.RaisePropertyChanged(nameof(HasShapeTemplate));
            UpdateShapeTemplateSummary();
            RefreshAll();
            TemplateStateChanged?.Invoke();
      }

      /// <summary>
      /// For example, 2 exemplars first measured at 30.0 × 12.5 mm give "2 contorno(s) — 30.0 x
      /// 12.5 mm". Without a measurement only the count is shown.
      /// </summary>
      private void UpdateShapeTemplateSummary()
      {
            if (ShapeTemplate is not { HasExemplars: true } template)
            {
                  ShapeTemplateSummary = "Nenhum contorno capturado.";
                  return;
            }

            var count = ShapeTemplate.Exemplars.Count;
            var unitLabel = ShapeTemplate.Unit == "px" ? "px (sem calibração)" : "mm";
            ShapeTemplateSummary = ShapeTemplate.FirstMeasurement is { } measurement
                  ? $"{count} contorno(s) — {measurement.Item1:F1} x {measurement.Item2:F1} {unitLabel}"
                  : $"{count} contorno(s)";
      }

      /// <summary>
      /// The selection is always sent, as an empty array outside capture, so the service stops
      /// highlighting after confirm or cancel.
      /// </summary>
      private void UpdateCaptureStatus()
      {
            var activeSelection = IsCapturingShape
                  ? CaptureSelection.ToArray()
                  : Array.Empty<int>();
            _cameraService.SetCaptureSelection(activeSelection);

            if (!IsCapturingShape)
            {
                  CaptureStatusText = string.Empty;
                  return;
            }

            // With no selection, the text gives the instruction for the current mode. Otherwise it
            // shows the count.
            CaptureStatusText = CaptureSelection.Count switch
            {
                  0 => IsBrushCapture ? "Passe o pincel sobre o contorno que quer detectar." : "Clique nos contornos que quer detectar.",
                  var n => $"{n} contorno(s) selecionado(s)."
            };
      }

      /// <summary>Overlay: contorno alvo entre as formas detectadas.</summary>
      public ObjectShapeTemplate? ActiveShapeTemplate => IsCapturingShape ? null : (HasShapeTemplate ? ShapeTemplate : null);

      /// <summary>
      /// Loaded contours that `ShapeTemplateMapper` does not support produce a toast warning. A
      /// template without a contour is skipped.
      /// </summary>
      private void WarnIfShapeTemplateUnsupported(ObjectTemplate template)
      {
            if (template.ShapeTemplate is not { } loaded || ShapeTemplateMapper.IsSupported(loaded))
            {
                  return;
            }

            ToastRequested?.Invoke($"O gabarito de contorno de '{template.Name}' foi gravado por uma versão mais nova do app e será ignorado.");
      }

      /// <summary>Nota do gabarito de contorno para o objeto atual.</summary>
      public ShapeScoreRow ShapeTemplateScoreRow { get; } = new ShapeScoreRow("Contorno", "shape_template");

      /// <summary>Tamanho/forma/proporções do gabarito de contorno, usado para mostrar o motivo de reprovação.</summary>
      public ObservableCollection<ShapeScoreRow> ShapeTemplateSubScores { get; } =
      [
            new ShapeScoreRow("Tamanho", "shape_template_size"),
            new ShapeScoreRow("Forma", "shape_template_form"),
            new ShapeScoreRow("Proporções", "shape_template_proportion")
      ];

      /// <summary>
      /// True only in custom mode with a captured contour and a contour score on the current
      /// object.
      /// </summary>
      [Reactive] public bool HasShapeTemplateScore { get; private set; }

      /// <summary>
      /// With no score the rows are left unchanged, because `HasShapeTemplateScore` hides them.
      /// </summary>
      private void UpdateShapeTemplateScoreRows(TrackedObject? trackedObject)
      {
            var score = trackedObject?.ShapeTemplateScore;
            HasShapeTemplateScore = HasShapeTemplate && score is not null;
            if (!HasShapeTemplateScore)
            {
                  return;
            }

            // The main row is coloured against `ShapeTemplateThreshold`. The sub-rows use the
            // neutral brush and show no marker.
            FillShapeTemplateRow(ShapeTemplateScoreRow, score!.Value, ShapeTemplateThreshold, colorByThreshold: true);
            FillShapeTemplateRow(ShapeTemplateSubScores[0], trackedObject!.ShapeTemplateSizeScore ?? 0, null, colorByThreshold: false);
            FillShapeTemplateRow(ShapeTemplateSubScores[1], trackedObject.ShapeTemplateFormScore ?? 0, null, colorByThreshold: false);
            FillShapeTemplateRow(ShapeTemplateSubScores[2], trackedObject.ShapeTemplateProportionScore ?? 0, null, colorByThreshold: false);
      }

      /// <summary>
      /// With no threshold the marker is hidden and its margin keeps its previous value.
      /// </summary>
      private static void FillShapeTemplateRow(ShapeScoreRow row, double score, double? threshold, bool colorByThreshold)
      {
            row.Score = score;
            row.ScoreText = $"{score:P0}";
            row.BarWidth = Math.Clamp(score, 0, 1) * ShapeScoreTrackWidth;
            row.ShowThreshold = threshold != null;
            if (threshold != null)
            {
                  row.ThresholdMargin = new Thickness(Math.Clamp(threshold.Value, 0, 1) * ShapeScoreTrackWidth, 0, 0, 0);
            }

            row.IsExpected = colorByThreshold;
            row.BarBrush = !colorByThreshold
                  ? ShapeScoreBrush
                  : (score >= (threshold ?? 0) ? ShapeScoreExpectedBrush : ShapeScoreBelowThresholdBrush);
      }

      /// <summary>
      /// Motivo de reprovação do gabarito de contorno, quando o objeto não o cumpre. A faixa do
      /// limiar já pinta a nota; isto explica em texto qual dos três critérios falhou.
      /// </summary>
      private string? DescribeShapeTemplateRejection(TrackedObject trackedObject)
      {
            // Applies only in custom mode with a capture. An empty reject code from the service
            // means the object passes.
            if (!HasShapeTemplate)
            {
                  return null;
            }

            var reject = trackedObject.ShapeTemplateReject;
            if (string.IsNullOrEmpty(reject))
            {
                  return null;
            }

            // For example, code "size" with size 0.62, contour 0.70 and threshold 0.8 gives
            // "Tamanho 62% do gabarito. Contorno 70% < 80%.".
            var threshold = $"{ShapeTemplateThreshold:P0}";
            return reject switch
            {
                  "no_size" => "Sem calibração: o gabarito de contorno exige medida em mm.",
                  "circle_mode" => "Formato \"Círculo\" ativo: o gabarito de contorno não se aplica.",
                  "degenerate" or "error" => "Não foi possível medir o contorno deste objeto.",
                  "size" => $"Tamanho {trackedObject.ShapeTemplateSizeScore ?? 0:P0} do gabarito. Contorno {trackedObject.ShapeTemplateScore ?? 0:P0} < {threshold}.",
                  "form" => $"Forma {trackedObject.ShapeTemplateFormScore ?? 0:P0} — o perfil diverge do "
                        + $"gabarito perto de {trackedObject.ShapeTemplateWorstAngleDeg ?? 0:F0}°. Contorno {trackedObject.ShapeTemplateScore ?? 0:P0} < {threshold}.",
                  "proportion" => $"Proporções {trackedObject.ShapeTemplateProportionScore ?? 0:P0} do gabarito. Contorno {trackedObject.ShapeTemplateScore ?? 0:P0} < {threshold}.",
                  _ => $"Contorno {trackedObject.ShapeTemplateScore ?? 0:P0} < {threshold}.",
            };
      }

      /// <summary>Aprovado quando o gabarito de contorno não tem motivo de reprovação.</summary>
      private bool PassesShapeTemplateCriterion(TrackedObject trackedObject) =>
            trackedObject != null && DescribeShapeTemplateRejection(trackedObject) == null;

      /// <summary>
      /// Alvo combinado de uma peça em grupo: o centroide é a média dos membros e o contorno o da
      /// formação inteira, para a inspeção mostrar a peça composta (forma e posição de conjunto) e
      /// não um membro isolado. Tamanho, área e ângulo seguem o principal.
      /// </summary>
      private TrackedObject? CombineGroupTarget(IReadOnlyList<TrackedObject> members)
      {
            // Returns null outside a group template or with no members.
            if (members.Count == 0 || !IsGroupShapeTemplate)
            {
                  return null;
            }

            var group = ShapeTemplate!;
            // The combined centroid is the plain average of the members' image coordinates, with a
            // missing coordinate counting as 0.
            var centroidX = members.Average(member => member.Centroid.X ?? 0);
            var centroidY = members.Average(member => member.Centroid.Y ?? 0);

            // Starts from a copy of the top-ranked member. Only the centroid, the summed area and
            // the group envelope are replaced.
            var target = members[0] with
            {
                  Centroid = new Point2D(centroidX, centroidY),
                  Area = members.Sum(member => member.Area ?? 0),
                  BoundingBox = GroupBoundingBox(members),
            };

            // Uses the formation's rotation when it can be computed. Otherwise it keeps the top
            // member's own angle.
            var angle = ComputeGroupAngle(members, group, centroidX, centroidY);
            if (angle != null)
            {
                  target = target with { Angle = angle };
            }
            else
            {
                  // Sem referência de rotação: ângulo do membro principal.
                  target = target with { Angle = members[0].Angle };
            }

            return target;
      }

      /// <summary>
      /// Manda para o serviço os membros do grupo alvo e a rotação da formação, para o
      /// desenho do contorno de grupo na imagem de detecção.
      /// </summary>
      private void UpdateGroupOverlay()
      {
            // Without a group target the ids stay empty and the rotation stays 0, which clears the
            // overlay through the empty key.
            var ids = Array.Empty<int>();
            double rotation = 0;
            if (IsGroupShapeTemplate && HasCurrentTemplateCriteria() && !IsCapturingShape)
            {
                  var visible = GetTrackedObjectsInsideCalibrationArea(_latestTrackedObjects).ToList();
                  var members = FindTargetMembers(visible);
                  // All members must have ids, because the service receives the members by id.
                  if (members.Count > 0 && members.All(member => member.UniqueId is not null))
                  {
                        // Ids are sorted so the key does not change when the same members arrive
                        // in a different order.
                        ids = members.Select(member => member.UniqueId!.Value).OrderBy(id => id).ToArray();
                        var centroidX = members.Average(member => member.Centroid.X ?? 0);
                        var centroidY = members.Average(member => member.Centroid.Y ?? 0);
                        rotation = ComputeGroupAngle(members, ShapeTemplate!, centroidX, centroidY) ?? 0;
                  }
            }

            // Só envia na mudança real (rotação arredondada a 0,5°).
            var key = ids.Length == 0
                  ? string.Empty
                  : $"{string.Join(",", ids)}|{Math.Round(rotation * 2) / 2:F1}";
            // For example, ids 3 and 8 at 12.3° round to "3,8|12.5", and 12.2° rounds to
            // "3,8|12.0". Repeated keys are not sent again.
            if (key == _lastGroupOverlayKey)
            {
                  return;
            }
            _lastGroupOverlayKey = key;
            _cameraService.SetGroupOverlay(ids, rotation);
      }

      /// <summary>
      /// Rotação do grupo: ângulo do membro mais afastado do centro, em mm, menos o ângulo do
      /// exemplar de maior offset no gabarito. Sem referência utilizável, null.
      /// </summary>
      private double? ComputeGroupAngle(IReadOnlyList<TrackedObject> members, ObjectShapeTemplate group, double centroidX, double centroidY)
      {
            // The reference exemplar is the one farthest from the group origin in mm, because it
            // gives the clearest direction.
            var reference = group.Exemplars.OrderByDescending(e => e.OffsetXMm * e.OffsetXMm + e.OffsetYMm * e.OffsetYMm).FirstOrDefault();
            // A reference sitting on the origin has no direction, so no angle can be derived.
            if (reference is null || (Math.Abs(reference.OffsetXMm) < 1e-6 && Math.Abs(reference.OffsetYMm) < 1e-6))
            {
                  return null;
            }

            // The group centre must convert to mm, because member offsets are measured from it in
            // mm.
            if (!TryGetRealCoordinate(centroidX, centroidY, out var centerReal))
            {
                  return null;
            }

            (double X, double Y)? farthest = null;
            var maxDistance = -1.0;
            // Members whose centroid cannot be converted are skipped. The farthest of the rest
            // gives the current direction.
            foreach (var member in members)
            {
                  if (!TryGetRealCoordinate(member.Centroid.X ?? 0, member.Centroid.Y ?? 0, out var memberReal))
                  {
                        continue;
                  }

                  var dx = memberReal.X - centerReal.X;
                  var dy = memberReal.Y - centerReal.Y;
                  var distance = dx * dx + dy * dy;
                  if (distance > maxDistance) { maxDistance = distance; farthest = (dx, dy); }
            }

            if (farthest is null || maxDistance <= 0)
            {
                  return null;
            }

            // For example, the farthest member at (0,10) gives 90°. With the reference at (10,0),
            // which is 0°, the group is rotated 90°.
            var shapeAngle = Math.Atan2(farthest.Value.Y, farthest.Value.X) * 180 / Math.PI;
            var referenceAngle = Math.Atan2(reference.OffsetYMm, reference.OffsetXMm) * 180 / Math.PI;
            return shapeAngle - referenceAngle;
      }

      /// <summary>Centroide em mm, mesma conversão de TryGetObjectSizeMm.</summary>
      private bool TryGetRealCoordinate(double x, double y, out (double X, double Y) real)
      {
            // Returns false with (0,0) on a missing value or any exception.
            real = default;
            try
            {
                  var converted = _cameraService.GetRealCoordinate(new PointCoordinates { X = x, Y = y });
                  if (converted?.X == null || converted.Y == null)
                  {
                        return false;
                  }

                  real = (converted.X.Value, converted.Y.Value);
                  return true;
            }
            catch (Exception)
            {
                  return false;
            }
      }

      /// <summary>
      /// Envelope dos pontos de todos os contornos do conjunto, no referencial da imagem —
      /// mesmo formato de TrackedObject.BoundingBox, para o desenho seguir a forma do grupo.
      /// </summary>
      private static IReadOnlyList<Point2D> GroupBoundingBox(IReadOnlyList<TrackedObject> members)
      {
            // Collects the corners of every member box that has both coordinates. An empty set
            // gives an empty box.
            var points = members
                  .SelectMany(member => member.BoundingBox ?? Array.Empty<Point2D>())
                  .Where(point => point is { X: not null, Y: not null })
                  .ToList();
            if (points.Count == 0)
            {
                  return Array.Empty<Point2D>();
            }

            var minX = points.Min(point => point.X!.Value);
            var maxX = points.Max(point => point.X!.Value);
            var minY = points.Min(point => point.Y!.Value);
            var maxY = points.Max(point => point.Y!.Value);
            // Returns an axis-aligned rectangle in the same four-corner order that
            // `TryGetObjectSizeMm` pairs into opposite sides.
            return new[]
            {
                  new Point2D(minX, minY),
                  new Point2D(maxX, minY),
                  new Point2D(maxX, maxY),
                  new Point2D(minX, maxY),
            };
      }

      /// <summary>Linha da lista de objetos detectados na área calibrada.</summary>
      public class DetectedObjectSummary : ReactiveObject
      {
            [Reactive] public int? UniqueId { get; set; }
            [Reactive] public string Title { get; set; } = string.Empty;
            [Reactive] public string SizeText { get; set; } = string.Empty;
            [Reactive] public string SimilarityText { get; set; } = string.Empty;
            [Reactive] public string ShapeSummaryText { get; set; } = string.Empty;
            [Reactive] public bool HasShapeSummary { get; set; }
            [Reactive] public string ReasonText { get; set; } = string.Empty;
            [Reactive] public bool HasReason { get; set; }
            [Reactive] public bool PassesTemplate { get; set; }
            [Reactive] public IBrush IndicatorBrush { get; set; } = Brushes.Gray;
            [Reactive] public IBrush ReasonBrush { get; set; } = Brushes.Gray;
            [Reactive] public bool IsSelected { get; set; }
            [Reactive] public bool IsTarget { get; set; }

            /// <summary>
            /// Copies every property, including `UniqueId`, so `ReconcileObjectRows` can refresh a
            /// kept row in place.
            /// </summary>
            public void CopyFrom(DetectedObjectSummary other)
            {
                  UniqueId = other.UniqueId;
                  Title = other.Title;
                  SizeText = other.SizeText;
                  SimilarityText = other.SimilarityText;
                  ShapeSummaryText = other.ShapeSummaryText;
                  HasShapeSummary = other.HasShapeSummary;
                  ReasonText = other.ReasonText;
                  HasReason = other.HasReason;
                  PassesTemplate = other.PassesTemplate;
                  IndicatorBrush = other.IndicatorBrush;
                  ReasonBrush = other.ReasonBrush;
                  IsSelected = other.IsSelected;
                  IsTarget = other.IsTarget;
            }
      }

      /// <summary>Linha de barra de pontuação (formato, tamanho ou gabarito de contorno).</summary>
      public class ShapeScoreRow : ReactiveObject
      {
            /// <summary>
            /// Label and kind are fixed for the life of the row. Only the display properties below
            /// change.
            /// </summary>
            public ShapeScoreRow(string label, string shapeValue)
            {
                  Label = label;
                  ShapeValue = shapeValue;
            }

            public string Label { get; }
            /// <summary>
            /// Key that `GetShapeScore` and the expected-row check compare against. Size and
            /// contour rows use kinds those methods do not score.
            /// </summary>
            public string ShapeValue { get; }

            [Reactive] public double Score { get; set; }
            [Reactive] public string ScoreText { get; set; } = "-";
            [Reactive] public double BarWidth { get; set; }
            [Reactive] public bool IsExpected { get; set; }
            [Reactive] public bool ShowThreshold { get; set; }
            [Reactive] public Thickness ThresholdMargin { get; set; }
            /// <summary>
            /// New rows start with the neutral brush until a fill method colours them.
            /// </summary>
            [Reactive] public IBrush BarBrush { get; set; } = ShapeScoreBrush;
      }
}

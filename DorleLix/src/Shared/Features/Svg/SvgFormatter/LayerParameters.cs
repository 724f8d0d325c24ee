/*
 * Holds the laser processing settings for one SVG element and raises change notifications so bound
 * views stay current. Most setters normalize their input by clamping it to a floor or a range, and
 * many also raise IsAdvancedParametersNonDefault so the "changed from factory values" flag stays
 * in step. ApplyMaterial writes power, speed and passes straight into the backing fields and then
 * pins SelectedMaterial. Setting Velocity or Potency, or changing Passes or Mode, drops that
 * material again. Two pairs of values are coupled: a resolution preset rewrites the line spacing,
 * and the UV pulse width is capped by the current frequency.
 */
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;
using Svg.Pathing;
using System.ComponentModel;
using System;
using System.Linq;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using static DorleLix.Modules.Shared.Utils.Globals;

namespace DorleLix.Modules.Shared.Features.Svg.SvgFormatter;

/// <summary>
/// Notifications are raised by hand through RaisePropertyChanged in the custom setters, next to the
/// properties marked [Reactive].
/// </summary>
public class LayerParameters : ReactiveObject, INotifyPropertyChanged
{
    /// <summary>
    /// Conjunto de parametros pra o elemento svg analisado
    /// </summary>
    /// <param name="element"></param>
    public LayerParameters(SvgElement element)
    {
        Element = element;
        // Id is read from the element only here, and nothing in this class updates it afterwards.
        Id = element.ID;
    }

    [Reactive]
    public bool IsLocked { get; set; }

    [Reactive]
    public SvgElement Element { get; private set; }

    [Reactive]
    public string Id { get; private set; }

    [Reactive]
    public int DisplayNumber { get; set; }

    [Reactive]
    public string Name { get; set; } = string.Empty;

    private GcodeMode _mode = GCodeSettings.DefaultMode;
    public GcodeMode Mode
    {
        get => _mode;
        set
        {
            // Assigning the current mode again returns early, so it does not unpin the material.
            if (_mode == value)
                return;

            _mode = value;
            this.RaisePropertyChanged(nameof(Mode));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
            SelectedMaterial = null;
        }
    }

    private Material? _selectedMaterial;
    public Material? SelectedMaterial
    {
        get => _selectedMaterial;
        // The setter is private, so the material changes only through ApplyMaterial or the setters
        // that clear it. Each assignment also refreshes the two members derived from it.
        private set
        {
            _selectedMaterial = value;
            this.RaisePropertyChanged(nameof(SelectedMaterial));
            this.RaisePropertyChanged(nameof(HasSelectedMaterial));
            this.RaisePropertyChanged(nameof(SelectedMaterialTooltip));
        }
    }

    public bool HasSelectedMaterial => SelectedMaterial != null;

    /// <summary>
    /// Valores padrão de serial/editor que o utilizador mexeu nos modos Preenchimento,
    /// Corte ou Contorno. Diagnóstico/Câmera/Imagem não contam.
    /// </summary>
    public bool IsAdvancedParametersNonDefault
    {
        get
        {
            // Compares the current values against the GCodeSettings defaults. Resolution is not
            // checked itself, only the spacing it produces. The second angle counts only while
            // cross-hatch is on. Velocity, Potency and the UV values never count. Modes other than
            // the three named return false.
            return Mode switch
            {
                GcodeMode.Preenchimento =>
                    Passes != GCodeSettings.DefaultPasses
                    || FillingType != GCodeSettings.DefaultFillingType
                    || !NearlyEqualSpacing(FillingLineSpacingMm, GCodeSettings.DefaultFillingLineSpacingMm)
                    || Threshold != GCodeSettings.ThresholdPadrao
                    || !NearlyEqualSpacing(FillAngleDeg, GCodeSettings.DefaultFillingAngleDeg)
                    || CrossHatchEnabled != GCodeSettings.DefaultCrossHatchEnabled
                    || (CrossHatchEnabled &&
                        !NearlyEqualSpacing(FillAngle2Deg, GCodeSettings.DefaultFillingAngle2Deg))
                    || HasActiveImageFilter,
                GcodeMode.Corte or GcodeMode.Contorno =>
                    Passes != GCodeSettings.DefaultPasses,
                _ => false
            };
        }
    }

    /// <summary>
    /// Null counts as 0. For example, 0.1 and 0.10005 differ by 0.00005, which is below the 0.0001
    /// tolerance, so they are treated as equal. Null and 0 are also equal.
    /// </summary>
    private static bool NearlyEqualSpacing(float? a, float? b) =>
        Math.Abs((a ?? 0f) - (b ?? 0f)) < 0.0001f;

    /// <summary>
    /// Repõe os parâmetros de processamento do modo atual nos padrões de fábrica
    /// (ficheiro GCodeSettings), sem abrir a edição ao lado.
    /// </summary>
    public void ResetAdvancedParameters()
    {
        // Only the current mode's values are reset, and other modes change nothing. Velocity and
        // Potency are left as they are.
        switch (Mode)
        {
            case GcodeMode.Preenchimento:
                Passes = GCodeSettings.DefaultPasses;
                FillingType = GCodeSettings.DefaultFillingType;
                // Resolution is set before spacing. If the default spacing differs from what the
                // preset just wrote, the spacing setter then switches the resolution to
                // Customizado.
                FillingResolution = GCodeSettings.DefaultFillingResolution;
                FillingLineSpacingMm = GCodeSettings.DefaultFillingLineSpacingMm;
                Threshold = GCodeSettings.ThresholdPadrao;
                FillAngleDeg = GCodeSettings.DefaultFillingAngleDeg;
                CrossHatchEnabled = GCodeSettings.DefaultCrossHatchEnabled;
                FillAngle2Deg = GCodeSettings.DefaultFillingAngle2Deg;
                ResetImageFilter();
                break;
            case GcodeMode.Corte:
            case GcodeMode.Contorno:
                Passes = GCodeSettings.DefaultPasses;
                break;
        }
    }

    /// <summary>
    /// For a material named "X", a blank Spec gives "Material: X", and a Spec of "3mm" gives
    /// "Material: X (3mm)".
    /// </summary>
    public string SelectedMaterialTooltip =>
        SelectedMaterial is null
            ? "Selecionar material"
            : $"Material: {SelectedMaterial.Name}" +
              (string.IsNullOrWhiteSpace(SelectedMaterial.Spec)
                  ? ""
                  : $" ({SelectedMaterial.Spec})");

    /// <summary>
    /// Preenche velocidade/potência/passes com os valores da linha da tabela
    /// e fixa o material. Editar um parâmetro depois
    /// desmarca o material.
    /// </summary>
    public void ApplyMaterial(Material material)
    {
        // These writes go to the fields rather than the setters, because the setters would clear
        // SelectedMaterial. Power is floored at 0, velocity is cast to int and floored at 0, and
        // passes are floored at 1.
        _potency = Math.Max((float)material.Power, 0f);
        _velocity = Math.Max((int)material.Velocity, 0);
        _passes = Math.Max(material.Passes, 1);
        if (MachineFeatures.Instance.SupportsUvLaserParameters)
            QPulseUs = (float)material.QPulseUs;
        this.RaisePropertyChanged(nameof(Potency));
        this.RaisePropertyChanged(nameof(Velocity));
        this.RaisePropertyChanged(nameof(Passes));
        this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        // The material is assigned last, after all values are written, and the QPulseUs setter
        // above does not clear it.
        SelectedMaterial = material;
    }

    private bool _isVisible = true;
    public bool IsVisible
    {
        get => _isVisible;
        // Notifies on every assignment, even when the value is unchanged.
        set { _isVisible = value; this.RaisePropertyChanged(nameof(IsVisible)); }
    }

    private int? _velocity = GCodeSettings.DefaultVelocity;
    /// <summary>
    /// velocidade (mm/s)
    /// </summary>
    public int? Velocity
    {
        get => _velocity;
        set
        {
            // Null or negative input becomes 0, so -5 is stored as 0. Any assignment unpins the
            // material, even the same value.
            _velocity = Math.Max(value ?? 0, 0);
            this.RaisePropertyChanged(nameof(Velocity));
            SelectedMaterial = null;
        }
    }

    private float? _potency = GCodeSettings.DefaultPotency;
    /// <summary>
    /// potencia (%)
    /// </summary>
    public float? Potency
    {
        get => _potency;
        set
        {
            // Null or negative input becomes 0, and any assignment unpins the material.
            _potency = Math.Max(value ?? 0, 0);
            this.RaisePropertyChanged(nameof(Potency));
            SelectedMaterial = null;
        }
    }

    private int? _passes = GCodeSettings.DefaultPasses;
    /// <summary>
    /// passadas (include first pass)
    /// </summary>
    public int? Passes
    {
        get => _passes;
        set
        {
            // Null or anything below 1 becomes 1, so 0 is stored as 1. If the normalized value is
            // unchanged, the setter returns early and the material stays pinned.
            var normalized = Math.Max(value ?? 1, 1);
            if (_passes == normalized)
                return;
            _passes = normalized;
            this.RaisePropertyChanged(nameof(Passes));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
            SelectedMaterial = null;
        }
    }

    private RasterMode _fillingType = GCodeSettings.DefaultFillingType;
    public RasterMode FillingType
    {
        get => _fillingType;
        set
        {
            // A new filling type does not unpin the material. FillingTypeUsesThreshold is raised
            // with it because it is derived from this value.
            if (_fillingType == value)
                return;
            _fillingType = value;
            this.RaisePropertyChanged(nameof(FillingType));
            this.RaisePropertyChanged(nameof(FillingTypeUsesThreshold));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        }
    }

    public bool FillingTypeUsesThreshold =>
        RasterFillProcessor.UsesThreshold(FillingType);

    private RasterResolution _fillingResolution = GCodeSettings.DefaultFillingResolution;
    public RasterResolution FillingResolution
    {
        get => _fillingResolution;
        set
        {
            // Assigning Customizado directly leaves the stored resolution unchanged. Only the
            // spacing setter switches to Customizado. All three notifications are raised either
            // way.
            if (value != RasterResolution.Customizado)
            {
                _fillingResolution = value;
                float? preset = GCodeCommon.GetPresetLineSpacingMm(value);
                // If a resolution has no preset spacing, the current spacing is kept.
                if (preset.HasValue)
                    _fillingLineSpacingMm = preset;
            }
            this.RaisePropertyChanged(nameof(FillingResolution));
            this.RaisePropertyChanged(nameof(FillingLineSpacingMm));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        }
    }

    private float? _fillingLineSpacingMm = GCodeSettings.DefaultFillingLineSpacingMm;
    public float? FillingLineSpacingMm
    {
        get => _fillingLineSpacingMm;
        set
        {
            // Null or anything below 0.01 becomes 0.01, so 0.005 is stored as 0.01. A nearly equal
            // value returns early, which keeps a preset resolution from flipping to Customizado.
            var normalized = Math.Max(value ?? 0.01f, 0.01f);
            if (NearlyEqualSpacing(_fillingLineSpacingMm, normalized))
                return;
            _fillingLineSpacingMm = normalized;
            // Written to the field because the resolution setter ignores Customizado.
            _fillingResolution = RasterResolution.Customizado;
            this.RaisePropertyChanged(nameof(FillingLineSpacingMm));
            this.RaisePropertyChanged(nameof(FillingResolution));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        }
    }

    private int? _threshold = GCodeSettings.ThresholdPadrao;
    public int? Threshold
    {
        get => _threshold;
        set
        {
            // Only a floor of 0 is applied here, and null becomes 0.
            _threshold = Math.Max(value ?? 0, 0);
            this.RaisePropertyChanged(nameof(Threshold));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        }
    }

    /// <summary>
    /// With the 20–150 kHz range, the pulse ceiling 1000 ÷ frequency runs from 50 µs at 20 kHz down
    /// to about 6.67 µs at 150 kHz.
    /// </summary>
    public const float DefaultFrequencyKhz = 30f;
    public const float DefaultQPulseUs = 5f;
    public const float MinFrequencyKhz = 20f;
    public const float MaxFrequencyKhz = 150f;
    public const float MinQPulseUs = 0.05f;
    public const float MaxQPulseUs = 50f;

    private float? _frequencyKhz = DefaultFrequencyKhz;
    /// <summary>
    /// Cabeçote UV: frequência (kHz), 20–150. Aplica-se ao iniciar processamento.
    /// </summary>
    public float? FrequencyKhz
    {
        get => _frequencyKhz;
        set
        {
            // Null falls back to 30 kHz, and values are clamped to 20–150, so 200 becomes 150.
            _frequencyKhz = Math.Clamp(value ?? DefaultFrequencyKhz, MinFrequencyKhz, MaxFrequencyKhz);
            this.RaisePropertyChanged(nameof(FrequencyKhz));
            // A higher frequency lowers the pulse ceiling, so an existing pulse above it is
            // reassigned to be re-clamped. For example, a pulse of 40 µs at 20 kHz becomes 10 µs
            // when the frequency is set to 100 kHz.
            if (_qPulseUs is float q)
            {
                float maxQForF = MaxQPulseUsAt(_frequencyKhz.Value);
                if (q > maxQForF)
                    QPulseUs = _qPulseUs;
            }
        }
    }

    private float? _qPulseUs = DefaultQPulseUs;
    /// <summary>
    /// Cabeçote UV: largura de pulso Q (μs). Teto = 1000 kHz ÷ frequência.
    /// </summary>
    public float? QPulseUs
    {
        get => _qPulseUs;
        set
        {
            // The ceiling comes from the frequency already stored, so set the frequency before the
            // pulse. At 100 kHz a request for 40 µs is stored as 10 µs, and lowering the frequency
            // afterwards does not bring back 40.
            float maxQ = MaxQPulseUsAt(_frequencyKhz ?? DefaultFrequencyKhz);
            _qPulseUs = Math.Clamp(value ?? DefaultQPulseUs, MinQPulseUs, maxQ);
            this.RaisePropertyChanged(nameof(QPulseUs));
        }
    }

    /// <summary>
    /// Q5SP MARK::q_set_time = 1000 ÷ Frequency (1 kHz = 1000 μs).
    /// </summary>
    public static float MaxQPulseUsAt(float frequencyKhz) =>
        1000f / Math.Clamp(frequencyKhz, MinFrequencyKhz, MaxFrequencyKhz);

    private float? _fillAngleDeg = GCodeSettings.DefaultFillingAngleDeg;
    public float? FillAngleDeg
    {
        get => _fillAngleDeg;
        set
        {
            // Null becomes 0 before the shared normalization. There is no equality check, so every
            // assignment notifies.
            _fillAngleDeg = GCodeCommon.NormalizeFillAngleDeg(value ?? 0);
            this.RaisePropertyChanged(nameof(FillAngleDeg));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        }
    }

    private bool _crossHatchEnabled = GCodeSettings.DefaultCrossHatchEnabled;
    public bool CrossHatchEnabled
    {
        get => _crossHatchEnabled;
        set
        {
            // No equality check, so every assignment raises both notifications.
            _crossHatchEnabled = value;
            this.RaisePropertyChanged(nameof(CrossHatchEnabled));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        }
    }

    private float? _fillAngle2Deg = GCodeSettings.DefaultFillingAngle2Deg;
    public float? FillAngle2Deg
    {
        get => _fillAngle2Deg;
        set
        {
            _fillAngle2Deg = GCodeCommon.NormalizeFillAngleDeg(value ?? 0);
            this.RaisePropertyChanged(nameof(FillAngle2Deg));
            this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
        }
    }

    /// <summary>
    /// Every image-filter setter reports through here, so the non-default flag is refreshed with
    /// each change.
    /// </summary>
    private void RaiseImageFilterChanged(string property)
    {
        this.RaisePropertyChanged(property);
        this.RaisePropertyChanged(nameof(IsAdvancedParametersNonDefault));
    }

    /// <summary>
    /// These starting values (Original, 0, 0, 8, false) are the ones IsImageFilterDefault tests for
    /// and ResetImageFilter restores.
    /// </summary>
    private LayerImageFilter _imageFilter = LayerImageFilter.Original;
    public LayerImageFilter ImageFilter
    {
        get => _imageFilter;
        set
        {
            if (_imageFilter == value)
                return;
            _imageFilter = value;
            RaiseImageFilterChanged(nameof(ImageFilter));
        }
    }

    private int _imageBrightness = 0;
    public int ImageBrightness
    {
        get => _imageBrightness;
        set
        {
            // Clamped to -100..100, so 150 is stored as 100.
            int normalized = Math.Clamp(value, -100, 100);
            if (_imageBrightness == normalized)
                return;
            _imageBrightness = normalized;
            RaiseImageFilterChanged(nameof(ImageBrightness));
        }
    }

    private int _imageContrast = 0;
    public int ImageContrast
    {
        get => _imageContrast;
        set
        {
            int normalized = Math.Clamp(value, -100, 100);
            if (_imageContrast == normalized)
                return;
            _imageContrast = normalized;
            RaiseImageFilterChanged(nameof(ImageContrast));
        }
    }

    /// <summary>
    /// The field is a plain int, and a null written to the property becomes 8 before it is clamped
    /// to 2–32.
    /// </summary>
    private int _imageDetail = 8;
    /// <summary>
    /// Detalhe para filtro Relevo: separação maior = menos detalhe.
    /// </summary>
    public int? ImageDetail
    {
        get => _imageDetail;
        set
        {
            int normalized = Math.Clamp(value ?? 8, 2, 32);
            if (_imageDetail == normalized)
                return;
            _imageDetail = normalized;
            RaiseImageFilterChanged(nameof(ImageDetail));
        }
    }

    private bool _imageInvert = false;
    public bool ImageInvert
    {
        get => _imageInvert;
        set
        {
            if (_imageInvert == value)
                return;
            _imageInvert = value;
            RaiseImageFilterChanged(nameof(ImageInvert));
        }
    }

    /// <summary>
    /// Detail is always checked here. HasActiveImageFilter counts detail only when
    /// LayerImageFilters.UsesDetail accepts the filter. The two flags are therefore not always
    /// opposites: a detail of 12 with a filter that does not use detail makes both false.
    /// </summary>
    public bool IsImageFilterDefault =>
        _imageFilter == LayerImageFilter.Original &&
        _imageBrightness == 0 &&
        _imageContrast == 0 &&
        !_imageInvert &&
        _imageDetail == 8;

    public bool HasActiveImageFilter =>
        _imageFilter != LayerImageFilter.Original ||
        _imageBrightness != 0 ||
        _imageContrast != 0 ||
        _imageInvert ||
        (LayerImageFilters.UsesDetail(_imageFilter) && _imageDetail != 8);

    /// <summary>
    /// A new snapshot is built on each read, with a null Threshold passed as 0.
    /// </summary>
    public RasterImageFilterOptions ImageFilterOptions => new(
        _imageFilter,
        _imageBrightness,
        _imageContrast,
        _imageDetail,
        _imageInvert,
        Threshold ?? 0);

    /// <summary>
    /// Each assignment goes through its setter, so only values that actually change raise
    /// notifications.
    /// </summary>
    public void ResetImageFilter()
    {
        ImageFilter = LayerImageFilter.Original;
        ImageBrightness = 0;
        ImageContrast = 0;
        ImageDetail = 8;
        ImageInvert = false;
    }

    /// <summary>
    /// Copia parâmetros de preenchimento (modo raster) de outra camada — ex.: mover
    /// imagens para Stack sem repor passes/tipo/linhas do painel.
    /// </summary>
    public void CopyFillSettingsFrom(LayerParameters source)
    {
        // Values go through the setters, and the guards skip unchanged values. A change to Passes
        // unpins this layer's material.
        if (Passes != source.Passes)
            Passes = source.Passes;
        if (FillingType != source.FillingType)
            FillingType = source.FillingType;
        // If the source is Customizado, this assignment has no effect. The spacing copy below then
        // switches to Customizado, but only if the spacing differs.
        if (FillingResolution != source.FillingResolution)
            FillingResolution = source.FillingResolution;
        if (!NearlyEqualSpacing(FillingLineSpacingMm, source.FillingLineSpacingMm))
            FillingLineSpacingMm = source.FillingLineSpacingMm;
        if (Threshold != source.Threshold)
            Threshold = source.Threshold;
        if (!NearlyEqualSpacing(FillAngleDeg, source.FillAngleDeg))
            FillAngleDeg = source.FillAngleDeg;
        if (CrossHatchEnabled != source.CrossHatchEnabled)
            CrossHatchEnabled = source.CrossHatchEnabled;
        if (!NearlyEqualSpacing(FillAngle2Deg, source.FillAngle2Deg))
            FillAngle2Deg = source.FillAngle2Deg;
        // Frequency is copied, but Velocity, Potency and the pulse width are not. A higher
        // frequency here can still lower this layer's pulse.
        if (!NearlyEqualSpacing(FrequencyKhz, source.FrequencyKhz))
            FrequencyKhz = source.FrequencyKhz;
        // No guards are needed here, because these setters already skip unchanged values.
        ImageFilter = source.ImageFilter;
        ImageBrightness = source.ImageBrightness;
        ImageContrast = source.ImageContrast;
        ImageDetail = source.ImageDetail;
        ImageInvert = source.ImageInvert;
    }
}

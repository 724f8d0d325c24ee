using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

/// Formato da Imagem (opções de filtro) do gabinete de Preenchimento — uma tabela única, na ordem
/// de <see cref="LayerImageFilters.All"/>, usada pelo <c>ComboBox</c>.
public sealed record FillImageFilterOption(LayerImageFilter Value, string Label);

/// Rascunho do gabinete: uma CÓPIA de <see cref="LayerParameters"/> com os campos da aba
/// Preenchimento da camada de origem, editada pela UI, e <see cref="Apply"/> que COPIA só o
/// bloco da aba de volta (o resto do back intocado).
public sealed class FillLayerDraft : ReactiveObject
{
    /// Opções de filtro de imagem, montadas uma vez a partir de <see cref="LayerImageFilters.All"/>.
    private static readonly IReadOnlyList<FillImageFilterOption> Options =
        LayerImageFilters.All.Select(f => new FillImageFilterOption(f, LayerImageFilters.Label(f))).ToArray();

    /// Propriedades CUJA mudança torna válida a re-extração do preview dos outros cards do
    /// gabinete. Hoist de perf do `static readonly` (CA1861).
    private static readonly HashSet<string> PreviewInputs =
    [
        nameof(LayerParameters.Threshold),
        nameof(LayerParameters.FillingType),
        nameof(LayerParameters.FillingLineSpacingMm),
        nameof(LayerParameters.ImageFilter),
        nameof(LayerParameters.ImageBrightness),
        nameof(LayerParameters.ImageContrast),
        nameof(LayerParameters.ImageDetail),
        nameof(LayerParameters.ImageInvert),
    ];

    private readonly Subject<Unit> _previewInputsChanged = new();

    /// Dispara sempre que muda uma das propriedades de <see cref="PreviewInputs"/>.
    public IObservable<Unit> PreviewInputsChanged => _previewInputsChanged;

    /// Camada original — Aplicar copia o bloco do preenchimento de volta para ela.
    public SvgWorkspaceLayer SourceLayer { get; }

    /// A cópia editável (ver a nota da classe).
    public LayerParameters Parameters { get; }

    public FillLayerDraft(SvgWorkspaceLayer sourceLayer)
    {
        SourceLayer = sourceLayer;
        var src = sourceLayer.LayerParameters;

        // Mode is always fill in the draft, whatever the source layer's mode.
        Parameters = new LayerParameters(src.Element)
        {
            Mode = GcodeMode.Preenchimento,
            FillingType = src.FillingType,
        };
        Parameters.CopyFillSettingsFrom(src);
        // Attached only after the copy is filled, so building the draft never fires
        // PreviewInputsChanged.
        Parameters.PropertyChanged += OnParametersChanged;
    }

    /// Repassa as mudanças da cópia para as propriedades derivadas e avisa o preview.
    private void OnParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // LayerImageFilter define ShowThreshold e ShowDetail.
            case nameof(LayerParameters.ImageFilter):
                // The filter drives the selected option and both visibility flags.
                this.RaisePropertyChanged(nameof(SelectedFilter));
                this.RaisePropertyChanged(nameof(ShowDetail));
                this.RaisePropertyChanged(nameof(ShowThreshold));
                break;
            case nameof(LayerParameters.FillingType):
                // ShowThreshold also depends on the filling type.
                this.RaisePropertyChanged(nameof(ShowThreshold));
                break;
            case nameof(LayerParameters.IsAdvancedParametersNonDefault):
                this.RaisePropertyChanged(nameof(IsNonDefault));
                break;
        }
        // A null name, meaning every property changed, does not trigger a preview refresh.
        if (e.PropertyName != null && PreviewInputs.Contains(e.PropertyName))
        {
            _previewInputsChanged.OnNext(Unit.Default);
        }
    }

    public IReadOnlyList<RasterResolution> AvailableResolutions => SourceLayer.AvailableResolutions;
    public IReadOnlyList<RasterMode> AvailableFillingTypes => SourceLayer.AvailableFillingTypes;
    public IReadOnlyList<FillImageFilterOption> FilterOptions => Options;

    public MachineFeatures MachineFeatures => MachineFeatures.Instance;

    public FillImageFilterOption SelectedFilter
    {
        // Throws if ImageFilter is not in Options; every filter it can hold must appear in
        // LayerImageFilters.All.
        get => Options.First(o => o.Value == Parameters.ImageFilter);
        set
        {
            // A null selection leaves the current filter unchanged.
            if (value != null)
            {
                Parameters.ImageFilter = value.Value;
            }
        }
    }

    /// O detalhe só serve aos filtros de imagem que o usam, conforme
    /// <see cref="LayerImageFilters.UsesDetail"/>.
    public bool ShowDetail => LayerImageFilters.UsesDetail(Parameters.ImageFilter);

    /// O threshold governa o preenchimento e, via <see cref="LayerImageFilters.UsesThreshold"/>,
    /// o filtro de imagem — fora desses casos ele não faz nada no processamento.
    public bool ShowThreshold =>
        RasterFillProcessor.UsesThreshold(Parameters.FillingType)
        || LayerImageFilters.UsesThreshold(Parameters.ImageFilter);
    public bool IsNonDefault => Parameters.IsAdvancedParametersNonDefault;

    /// Limiar 0-255 sobre `LayerParameters.Threshold` (null é lido como 0).
    public int Threshold
    {
        get => Parameters.Threshold ?? 0;
        set
        {
            // Values outside 0–255 are clamped, not rejected: -5 becomes 0.
            var clamped = Math.Clamp(value, 0, 255);
            // Compares against the clamped value, so 300 and 255 are the same no-op once Threshold
            // is 255. A null Threshold never matches, so setting 0 over null still writes 0.
            if (Parameters.Threshold is int current && current == clamped)
            {
                return;
            }

            Parameters.Threshold = clamped;
            // The parameters handler has no Threshold case, so the bound draft property must be
            // raised here or the UI keeps the old value.
            this.RaisePropertyChanged(nameof(Threshold));
        }
    }

    /// "Limpar" do OPERADOR (explícita) — restaura o preenchimento para o PADRÃO
    /// (LayerParameters.ResetAdvancedParameters). NÃO faz apply, sem gravar o persistente.
    public void Clear()
    {
        Parameters.ResetAdvancedParameters();
        // The reset's own events never reach the draft's Threshold property, so raise it by hand
        // to refresh the control.
        this.RaisePropertyChanged(nameof(Threshold));
    }

    /// Só o bloco da aba volta para o persistente — o resto fica intocado.
    public void Apply() => SourceLayer.LayerParameters.CopyFillSettingsFrom(Parameters);
}

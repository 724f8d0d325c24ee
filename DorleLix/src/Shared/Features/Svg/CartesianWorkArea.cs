using System.Globalization;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Features.Svg;

/// <summary>
/// Fonte única da área de trabalho (canvas) exibida na view.
/// Os valores da máquina (tags MaxTravelX/MaxTravelY) são independentes: ficam visíveis em
/// MachineWidthMm/MachineHeightMm e são aplicados no canvas só quando o usuário marca a opção.
/// </summary>
public sealed class CartesianWorkArea : ReactiveObject
{
    /// <summary>
    /// There is a single shared instance, since the constructor is private.
    /// </summary>
    public static CartesianWorkArea Instance { get; } = new();

    [Reactive] public double WidthMm { get; private set; }
    [Reactive] public double HeightMm { get; private set; }

    private readonly ObservableAsPropertyHelper<string> _label;
    public string Label => _label.Value;

    [Reactive] public double? MachineWidthMm { get; private set; }
    [Reactive] public double? MachineHeightMm { get; private set; }

    private readonly ObservableAsPropertyHelper<string> _machineLabel;
    public string MachineLabel => _machineLabel.Value;

    private CartesianWorkArea()
    {
        var area = ReadSettingsArea();
        WidthMm = area.Width;
        HeightMm = area.Height;

        _label = this
            .WhenAnyValue(x => x.WidthMm, x => x.HeightMm,
                (w, h) => $"{FormatMm(w)} × {FormatMm(h)} mm")
            .ToProperty(this, x => x.Label, scheduler: null);

        // This shows "--" until both machine values are set.
        _machineLabel = this
            .WhenAnyValue(x => x.MachineWidthMm, x => x.MachineHeightMm,
                (w, h) => w.HasValue && h.HasValue ? $"{FormatMm(w.Value)} × {FormatMm(h.Value)} mm" : "--")
            .ToProperty(this, x => x.MachineLabel, scheduler: null);
    }

    /// <summary>Recarrega a área salva em settings (ex.: ao trocar de módulo) sem mexer na máquina.</summary>
    public void RefreshFromSettings()
    {
        var area = ReadSettingsArea();
        WidthMm = area.Width;
        HeightMm = area.Height;
    }

    /// <summary>
    /// Registra os valores reais da máquina (MaxTravelX/MaxTravelY) logo que chegam. Esses valores
    /// são informativos e sempre exibidos, mas só viram a área da tela quando o usuário marca
    /// UseMachineWorkArea (o canvas nunca reage a esta chamada por si só).
    /// </summary>
    /// <returns>true quando a área foi aplicada imediatamente (opção já marcada nos settings).</returns>
    public bool TryApplyMachineInfo(string? maxTravelX, string? maxTravelY)
    {
        // Both values must parse in the invariant culture and be above zero. Otherwise nothing is
        // recorded, not even the machine values.
        if (!TryParseMm(maxTravelX, out var width) || !TryParseMm(maxTravelY, out var height))
            return false;

        // These are stored even when the option is off, so ApplyMachineValuesIfAvailable can apply
        // them later.
        MachineWidthMm = width;
        MachineHeightMm = height;

        if (!Globals.UserSettings.CartesianSettings.UseMachineWorkArea)
            return false;

        ApplyAndPersist(width, height);
        return true;
    }

    /// <summary>Aplica os valores da máquina no canvas (ao marcar a opção) se já estão disponíveis.</summary>
    public void ApplyMachineValuesIfAvailable()
    {
        // This does nothing until TryApplyMachineInfo has recorded valid values.
        if (MachineWidthMm is { } w && MachineHeightMm is { } h)
            ApplyAndPersist(w, h);
    }

    private void ApplyAndPersist(double width, double height)
    {
        // A change under 0.01 mm on both axes counts as unchanged, so there is no save and no
        // property change. For example, 600.004 against 600 is skipped.
        if (System.Math.Abs(width - WidthMm) < 0.01 && System.Math.Abs(height - HeightMm) < 0.01)
            return;

        var settings = Globals.UserSettings.CartesianSettings;
        // Stored as float, the value reloads with float precision only.
        settings.AreaWidth = (float)width;
        settings.AreaHeight = (float)height;
        // Settings are saved before WidthMm/HeightMm change, so anything reacting to them already
        // finds the new area in settings.
        SettingsManager.Instance.Save(Globals.UserSettings);

        WidthMm = width;
        HeightMm = height;
    }

    private static (double Width, double Height) ReadSettingsArea()
    {
        var settings = Globals.UserSettings.CartesianSettings;
        // A null, zero or negative value fails the pattern and falls back to 600 × 400 mm.
        double width = settings.AreaWidth is > 0f ? settings.AreaWidth.Value : 600;
        double height = settings.AreaHeight is > 0f ? settings.AreaHeight.Value : 400;
        return (width, height);
    }

    private static bool TryParseMm(string? value, out double result)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && result > 0;

    /// <summary>
    /// Whole numbers print without decimals, and others with at most one, using the user's culture:
    /// 600 gives "600" and 210.46 gives "210.5".
    /// </summary>
    private static string FormatMm(double value)
        => value.ToString(value % 1 == 0 ? "0" : "0.#", CultureInfo.CurrentCulture);
}

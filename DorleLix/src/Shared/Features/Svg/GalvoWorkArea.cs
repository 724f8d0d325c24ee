using System;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Globals;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Features.Svg;

/// <summary>
/// Área de trabalho física (galvo) em milímetros — única fonte de verdade para zoom,
/// régua, eixos e enquadramento do documento 1:1.
/// <para>
/// Os valores de referência vêm do modelo da máquina em
/// <see cref="MachineModel"/> (quando houver baseline), mas o operador pode
/// reduzir <see cref="WidthMm"/> / <see cref="HeightMm"/> sem perder a referência
/// da máquina; só com <c>UseMachineWorkArea</c> ligado é que troca de equipamento
/// sincroniza automaticamente.
/// </para>
/// <para>
/// Persistência em <see cref="SettingsManager.GalvoSettings"/>:
/// <c>AreaWidth</c>/<c>AreaHeight</c> são o retângulo útil atual.
/// </para>
/// </summary>
public sealed class GalvoWorkArea : ReactiveObject
{
    /// <summary>
    /// Fallback size used when the settings hold no positive value. See ReadSettingsArea.
    /// </summary>
    private const double DefaultWidthMm = 200;
    private const double DefaultHeightMm = 200;

    /// <summary>
    /// Built on first access. The constructor reads UserSettings, so those must be loaded before
    /// then.
    /// </summary>
    public static GalvoWorkArea Instance { get; } = new();

    /// <summary>
    /// Setters are private, so changes come only through RefreshFromSettings or ApplyAndPersist.
    /// </summary>
    [Reactive] public double WidthMm { get; private set; }
    [Reactive] public double HeightMm { get; private set; }

    private readonly ObservableAsPropertyHelper<string> _label;

    private readonly ObservableAsPropertyHelper<double> _halfWidthMm;
    private readonly ObservableAsPropertyHelper<double> _halfHeightMm;

    /// <summary>"204 × 162 mm" — para barra de título / UI.</summary>
    public string Label => _label.Value;
    /// <summary>
    /// Half of the current size, e.g. 204 × 162 gives 102 and 81. Recomputed whenever WidthMm or
    /// HeightMm change.
    /// </summary>
    public double HalfWidthMm => _halfWidthMm.Value;
    public double HalfHeightMm => _halfHeightMm.Value;

    /// <summary>
    /// Teto do retângulo útil pedido pelo modelo da máquina conectada
    /// (<see cref="MachineModel"/>). <c>null</c> enquanto nenhum modelo for conhecido.
    /// Os setters públicos não impõem esse teto (ver
    /// <see cref="ApplyMachineValuesIfAvailable"/>).
    /// </summary>
    [Reactive] public double? MachineWidthMm { get; private set; }
    [Reactive] public double? MachineHeightMm { get; private set; }

    private GalvoWorkArea()
    {
        // The size is assigned before the derived properties are wired, so their first values
        // already reflect the stored area.
        var readArea = ReadSettingsArea();
        WidthMm = readArea.WidthMm;
        HeightMm = readArea.HeightMm;

        // Whole numbers print without decimals and the separator follows the current culture, e.g.
        // 204 and 162.5 give "204 × 162.5 mm".
        _label = this.WhenAnyValue(x => x.WidthMm, x => x.HeightMm,
            (w, h) => $"{FormatMm(w)} × {FormatMm(h)} mm")
            .ToProperty(this, x => x.Label);

        _halfWidthMm = this.WhenAnyValue(x => x.WidthMm, w => w / 2.0)
            .ToProperty(this, x => x.HalfWidthMm);
        _halfHeightMm = this.WhenAnyValue(x => x.HeightMm, h => h / 2.0)
            .ToProperty(this, x => x.HalfHeightMm);

        // O último modelo conectado, guardado em
        // ConnectionSettings.UltimoConectadoGalvoModel, pré-carrega o teto do
        // retângulo útil — mas NÃO sobrescreve AreaWidth/AreaHeight do operador.
        if (Enum.TryParse<MachineModel>(UserSettings.ConnectionSettings.UltimoConectadoGalvoModel,
                ignoreCase: true, out var lastModel)
            && TryGetModelAreaMm(lastModel) is { } area)
        {
            MachineWidthMm = area.WidthMm;
            MachineHeightMm = area.HeightMm;
        }
    }

    /// <summary>
    /// Área útil embutida por modelo de máquina (mm).
    /// <para>
    /// <c>DuePulsa</c>, <c>LMW200</c> e <c>DueUltra</c> usam 200x200.
    /// Modelos desconhecidos retornam <c>null</c> para não inventar referências.
    /// Nenhum valor daqui sobrescreve <c>GalvoSettings.AreaWidth</c>/<c>AreaHeight</c>
    /// por conta própria — o retângulo útil pertence ao operador e persiste
    /// independente da máquina conectada.
    /// </para>
    /// </summary>
    public static (double WidthMm, double HeightMm)? TryGetModelAreaMm(MachineModel model) => model switch
    {
        MachineModel.DuePulsa => (200, 200),
        MachineModel.LMW200 => (200, 200),
        MachineModel.DueUltra => (200, 200),
        _ => null
    };

    /// <summary>
    /// Only assigns and never saves, so edits made directly to GalvoSettings show up here.
    /// </summary>
    public void RefreshFromSettings()
    {
        var read = ReadSettingsArea();
        WidthMm = read.WidthMm;
        HeightMm = read.HeightMm;
    }

    /// <summary>
    /// Aplica a área do equipamento — chamado ao conectar.
    /// <para>
    /// Quando o modelo for desconhecido (<see cref="MachineWidthMm"/> /
    /// <see cref="MachineHeightMm"/> sem valor), esta chamada não faz nada.
    /// </para>
    /// </summary>
    public void ApplyMachineValuesIfAvailable()
    {
        // Ignores UseMachineWorkArea. It applies whenever both machine values are known.
        if (MachineWidthMm is { } machineW && MachineHeightMm is { } machineH)
            ApplyAndPersist(machineW, machineH);
    }

    /// <summary>
    /// Troca de equipamento explícita:
    /// atualiza <see cref="MachineWidthMm"/>/<see cref="MachineHeightMm"/> com o modelo
    /// novo e, se <c>UseMachineWorkArea</c> estiver
    /// ligado, sincroniza o retângulo útil <see cref="WidthMm"/>/<see cref="HeightMm"/>
    /// para a área embutida do modelo. Com o switch desligado, apenas a área da
    /// máquina é atualizada.
    /// Retorna <c>true</c> só quando o modelo é conhecido e a área foi aplicada;
    /// com modelo desconhecido mantém o último estado em vez de inventar área.
    /// </summary>
    public bool TryApplyModel(MachineModel model)
    {
        // For an unknown model, both the machine area and the work area stay as they were.
        if (TryGetModelAreaMm(model) is not (var width, var height))
            return false;

        // The machine area is updated before the switch check, so it tracks the new model even
        // when the work area is left alone.
        MachineWidthMm = width;
        MachineHeightMm = height;

        // With the switch off, this returns false even though MachineWidthMm and MachineHeightMm
        // have already changed.
        if (!UserSettings.GalvoSettings.UseMachineWorkArea)
            return false;

        ApplyAndPersist(width, height);
        return true;
    }

    // Caminho único usado por ApplyMachineValuesIfAvailable e TryApplyModel para
    // aplicar e gravar uma área; não impõe teto nenhum.
    private void ApplyAndPersist(double width, double height)
    {
        // Differences under 0.01 mm count as equal: nothing is saved and no change notification is
        // raised.
        if (Math.Abs(width - WidthMm) < 0.01 && Math.Abs(height - HeightMm) < 0.01)
            return;

        var gs = UserSettings.GalvoSettings;
        // Settings store float, so the saved value may differ slightly from the double kept in
        // WidthMm.
        gs.AreaWidth = (float)width;
        gs.AreaHeight = (float)height;
        // Saved before assigning, so subscribers reacting to WidthMm see the settings already
        // written.
        SettingsManager.Instance.Save(UserSettings);

        WidthMm = width;
        HeightMm = height;
    }

    private static (double WidthMm, double HeightMm) ReadSettingsArea()
    {
        var gs = UserSettings.GalvoSettings;
        // Null, zero or negative stored values each fall back to 200 mm, independently of the
        // other axis.
        var w = gs.AreaWidth is > 0 ? gs.AreaWidth.Value : DefaultWidthMm;
        var h = gs.AreaHeight is > 0 ? gs.AreaHeight.Value : DefaultHeightMm;
        return (w, h);
    }

    /// <summary>
    /// Fractions keep one digit, e.g. 162.46 shows as "162.5".
    /// </summary>
    private static string FormatMm(double value)
        => value.ToString(value % 1.0 == 0 ? "0" : "0.#", System.Globalization.CultureInfo.CurrentCulture);
}

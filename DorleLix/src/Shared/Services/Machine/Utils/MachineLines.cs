using System;
using DorleLix.Modules.Shared.Services.Account;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Services.Machine.Utils;

/// <summary>
/// The product lines: which module and models belong to each, their names and brush keys, and
/// which lines the account may open.
/// </summary>
public static class MachineLines
{
    /// <summary>
    /// Account feature that opens each Galvo line. The Cartesian lines need none.
    /// </summary>
    public const string PulsaFeature = "linha-pulsa";
    public const string UltraFeature = "linha-ultra";

    /// <summary>
    /// A stored line name, case ignored. Blank or unknown text gives None.
    /// </summary>
    public static MachineLine Parse(string? value) =>
        Enum.TryParse(value, true, out MachineLine line) ? line : MachineLine.None;

    /// <summary>
    /// The line a model belongs to. Models outside the four lines give None.
    /// </summary>
    public static MachineLine Of(MachineModel model) => model switch
    {
        MachineModel.RalneLin or MachineModel.RalneLinPro or MachineModel.RalneLinMini => MachineLine.Start,
        MachineModel.DueFlow or MachineModel.DueFlow2 or MachineModel.DueFlow2Pro or MachineModel.DueFlow2ProSS => MachineLine.Flow,
        MachineModel.DuePulsa or MachineModel.LMW200 => MachineLine.Pulsa,
        MachineModel.DueUltra => MachineLine.Ultra,
        _ => MachineLine.None
    };

    /// <summary>
    /// The module that opens a line; None gives null.
    /// </summary>
    public static MachineType? TypeOf(MachineLine line) => line switch
    {
        MachineLine.Start or MachineLine.Flow => MachineType.Cartesian,
        MachineLine.Pulsa or MachineLine.Ultra => MachineType.Galvo,
        _ => null
    };

    /// <summary>
    /// Start and Flow are open to everyone; Pulsa and Ultra only when the account's features
    /// include the line's key. None (the choice screen) is always available.
    /// </summary>
    public static bool IsAvailable(MachineLine line, FeatureSet features) => line switch
    {
        MachineLine.Pulsa => features.Contains(PulsaFeature),
        MachineLine.Ultra => features.Contains(UltraFeature),
        _ => true
    };

    /// <summary>
    /// With no line every model is listed; with a line, only that line's models.
    /// </summary>
    public static bool AllowsModel(this MachineLine line, MachineModel model) =>
        line == MachineLine.None || Of(model) == line;

    public static string Title(MachineLine line) => line == MachineLine.None ? string.Empty : "LINHA " + ShortTitle(line);

    public static string ShortTitle(MachineLine line) => line == MachineLine.None ? string.Empty : line.ToString().ToUpperInvariant();

    /// <summary>
    /// Resource key of the line's accent brush, e.g. "LinePulsaBrush".
    /// </summary>
    public static string BrushKey(MachineLine line) => $"Line{line}Brush";
}

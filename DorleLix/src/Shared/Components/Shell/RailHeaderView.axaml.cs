/*
 * An Avalonia header control whose only input is Module, from which it derives four styled
 * properties the markup can bind to: the line label, the short label, the HasLine flag and a brush
 * key. A class handler set up in the static constructor recomputes them whenever Module changes.
 * The instance constructor also computes them once after InitializeComponent, so the default
 * Module yields values too. Values set directly on the derived properties are replaced on the next
 * Module change.
 */
using Avalonia;
using Avalonia.Controls;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Components.Shell;

/// <summary>
/// Cabeçalho do trilho lateral: expandido, mostra o logo, "STUDIO 5", o botão
/// de recolher e o nome da linha na cor da linha; recolhido, mostra o logo,
/// o nome curto da linha e o botão de expandir.
/// </summary>
public partial class RailHeaderView : UserControl
{
    public static readonly StyledProperty<MachineType> ModuleProperty =
        AvaloniaProperty.Register<RailHeaderView, MachineType>(nameof(Module), MachineType.Cartesian);

    public static readonly StyledProperty<string> LineLabelProperty =
        AvaloniaProperty.Register<RailHeaderView, string>(nameof(LineLabel), string.Empty);

    public static readonly StyledProperty<string> ShortLineLabelProperty =
        AvaloniaProperty.Register<RailHeaderView, string>(nameof(ShortLineLabel), string.Empty);

    public static readonly StyledProperty<bool> HasLineProperty =
        AvaloniaProperty.Register<RailHeaderView, bool>(nameof(HasLine), false);

    public static readonly StyledProperty<string> LineBrushKeyProperty =
        AvaloniaProperty.Register<RailHeaderView, string>(nameof(LineBrushKey), RailTextBrushKey);

    /// <summary>
    /// Brush key used when the module has no line; it is also the default of LineBrushKey.
    /// </summary>
    private const string RailTextBrushKey = "DueRailTextBrush";

    static RailHeaderView()
    {
        // The change arguments are ignored; every derived property is recomputed from the current
        // Module.
        ModuleProperty.Changed.AddClassHandler<RailHeaderView>((view, _) => view.RefreshLine());
    }

    public MachineType Module
    {
        get => GetValue(ModuleProperty);
        set => SetValue(ModuleProperty, value);
    }

    public string LineLabel
    {
        get => GetValue(LineLabelProperty);
        set => SetValue(LineLabelProperty, value);
    }

    public string ShortLineLabel
    {
        get => GetValue(ShortLineLabelProperty);
        set => SetValue(ShortLineLabelProperty, value);
    }

    public bool HasLine
    {
        get => GetValue(HasLineProperty);
        set => SetValue(HasLineProperty, value);
    }

    public string LineBrushKey
    {
        get => GetValue(LineBrushKeyProperty);
        set => SetValue(LineBrushKeyProperty, value);
    }

    public RailHeaderView()
    {
        InitializeComponent();
        RefreshLine();
    }

    private void RefreshLine()
    {
        var line = Globals.MachineLineOf(Module);
        // With no line the label names the module type, and any Module other than Cartesian reads
        // as GALVO. For example, Cartesian with no line gives "MÓDULO CARTESIANO", HasLine false
        // and the DueRailTextBrush key.
        LineLabel = line != MachineLine.None
            ? MachineLines.Title(line)
            : "MÓDULO " + (Module == MachineType.Cartesian ? "CARTESIANO" : "GALVO");
        // Called even for MachineLine.None, and its result is used as returned.
        ShortLineLabel = MachineLines.ShortTitle(line);
        HasLine = line != MachineLine.None;
        LineBrushKey = line != MachineLine.None ? MachineLines.BrushKey(line) : RailTextBrushKey;
    }
}

/*
 * Part of a layer-manager control: its constructor loads the paired markup, and it takes an
 * operations command through the command-manager interface.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform;
using DorleLix.Modules.CanvasOps;
using DorleLix.Modules.CanvasOps.Dxf.Commands;
using DorleLix.Modules.CanvasOps.Dxf.Commands.Abstracts;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

public partial class SvgLayerManager : UserControl, IRequireCommandManager
{
    /// <summary>
    /// Builds a new VirtualizingStackPanel each time the template is used, so separate item lists
    /// never share one panel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> LayersItemsPanel = new(() => new VirtualizingStackPanel());

    private readonly SelectLayersCommand? _selectLayerCommand;

    public SvgLayerManager()
    {
        InitializeComponent();
    }

    public void SetOpCommand(OperationsCommand opCmd)
    {
    }
}

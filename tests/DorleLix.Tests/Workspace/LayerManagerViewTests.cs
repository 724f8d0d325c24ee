/*
 * Renders the layer manager in a headless window with one layer. It checks that the single list
 * row shows the layer's name, and its power and speed in numeric fields.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using Svg;
using Xunit;

namespace DorleLix.Tests.Workspace;

public class LayerManagerViewTests
{
    [AvaloniaFact]
    public void Layer_manager_shows_a_layer_row_with_its_name_and_parameters()
    {
        var group = new SvgGroup { ID = "layer1" };
        var parameters = new LayerParameters(group) { Name = "Camada 1", Potency = 42, Velocity = 300 };
        var vm = new SvgLayerManagerViewModel { Layers = new ObservableCollection<SvgWorkspaceLayer> { new(parameters, group) } };
        var view = new SvgLayerManager { DataContext = vm };
        var window = new Window { Content = view, Width = 500, Height = 700 };
        window.Show();
        // Runs pending UI jobs so layout completes and the list realizes its row before the visual
        // tree is searched.
        Dispatcher.UIThread.RunJobs();

        var list = view.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "LayersListBox");
        var row = Assert.Single(list.GetRealizedContainers());
        Assert.Contains("Camada 1", row.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        var values = row.GetVisualDescendants().OfType<NumericUpDown>().Select(n => n.Value).ToList();
        // NumericUpDown values are decimal, hence the 42m and 300m literals.
        Assert.Contains(42m, values);
        Assert.Contains(300m, values);
        window.Close();
    }
}

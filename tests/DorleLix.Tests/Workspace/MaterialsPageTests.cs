/*
 * Shows the materials page for the Galvo machine in a headless window. It checks that every
 * material the view model lists appears as text inside the list box bound to that collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using Xunit;

namespace DorleLix.Tests.Workspace;

public class MaterialsPageTests
{
    [AvaloniaFact]
    public void Materials_page_lists_the_default_materials_of_the_first_model()
    {
        // Points the materials file at a fresh temporary path, so no file left by another run is
        // read.
        Common.CaminhosArquivos.Materials = Path.Combine(Path.GetTempPath(), $"materials-{Guid.NewGuid():N}.json");
        // App.axaml's mono font, which the import dialog takes as a static resource.
        Application.Current!.Resources["FontMono"] = new FontFamily("monospace");
        var vm = new MaterialsViewModel(MachineType.Galvo, new MaterialsManager(), new FileDialogService());
        var view = new MaterialsView { DataContext = vm };
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // The list box is found by its binding to vm.Materials, not by name.
        var list = view.GetVisualDescendants().OfType<ListBox>().Single(l => l.ItemsSource == vm.Materials);
        Assert.NotEmpty(vm.Materials);
        var texts = list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.All(vm.Materials, m => Assert.Contains(m.Name, texts));
        window.Close();
    }
}

/*
 * Exercises the Cartesian layer panel in a headless window. It opens the square test document
 * through Shell, adds a layer, sets that layer's name, mode, power and speed, then clicks the
 * first layer's material button and taps the first row of the picker. It checks that the row's
 * power and speed land on that layer, flushes pending layer edits, and reads both layers' values
 * from the document's XML. The materials path and machine type are globals: they are captured on
 * construction and put back in Dispose.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Components.MaterialPicker;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using GcodeMode = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon.GcodeMode;

namespace DorleLix.Tests.WorkspaceJobs;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, which matters here because
/// each of them rewrites shared static settings.
/// </summary>
[Collection("Globals")]
public class LayersTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class anew for each test, so this holds the values from before the test
    /// and Dispose restores them.
    /// </summary>
    private readonly (string, string) _saved = (Common.CaminhosArquivos.Materials, Globals.CurrentMachineType);

    public void Dispose() => (Common.CaminhosArquivos.Materials, Globals.CurrentMachineType) = _saved;

    /// <summary>The layer panel of the Cartesian workspace: a new layer gets its laser parameters,
    /// the first layer takes a material from the picker, and both are written into the document.</summary>
    [AvaloniaFact(Timeout = 60000)]
    public async Task Layers_take_laser_parameters_and_a_material_into_the_document()
    {
        // A file path in a new temp folder keeps the picker from reading or writing any materials
        // file left from earlier runs.
        Common.CaminhosArquivos.Materials = Path.Combine(Directory.CreateTempSubdirectory("materials").FullName, "materials.json");
        Globals.CurrentMachineType = "Cartesiano";
        var shell = Shell.Cartesian();
        shell.SvgViewModel.SelectedSvg = await Shell.OpenAsync(Shell.SquareSvg());
        var layers = shell.SvgViewModel.LayerManager;

        layers.AddLayerCommand.Execute().Subscribe();
        Assert.Equal(2, layers.Layers.Count);
        // SquareSvg's only layer has the id "layer1", so the layer with any other id is the one
        // just added.
        var added = layers.Layers.Single(l => l.LayerParameters.Id != "layer1").LayerParameters;
        (added.Name, added.Mode, added.Potency, added.Velocity) = ("Gravação", GcodeMode.Preenchimento, 30, 60);

        var view = new SvgLayerManager { DataContext = layers };
        var window = new Window { Content = view, Width = 500, Height = 700 };
        window.Show();
        // Runs queued dispatcher work so the view is laid out and templated before its visual tree
        // is searched.
        Dispatcher.UIThread.RunJobs();
        var first = layers.Layers.Single(l => l.LayerParameters.Id == "layer1");
        var button = view.GetVisualDescendants().OfType<Button>()
            .First(b => b.DataContext == first && ToolTip.GetTip(b) as string == "Selecionar material");
        // The picker opens in a popup of its own.
        MaterialPickerView picker = null;
        // The popup's content is not reached by walking the view, so the Loaded class handler
        // records the picker instead. Disposing the handler stops later picker loads from
        // replacing it.
        using (Control.LoadedEvent.AddClassHandler<MaterialPickerView>((v, _) => picker = v))
        {
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
        }

        // It lists the Cartesian cut materials; a tap applies one to the layer.
        var rows = picker.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("materialRow")).ToList();
        Assert.NotEmpty(rows);
        var material = (Material)rows[0].DataContext!;
        Assert.Equal("Corte", material.Type);
        rows[0].RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, null!));
        Assert.Same(material, first.LayerParameters.SelectedMaterial);
        // The casts match the layer's float Potency and int Velocity.
        Assert.Equal(((float)material.Power, (int)material.Velocity), (first.LayerParameters.Potency, first.LayerParameters.Velocity));

        // Layer edits wait to be written to the document. Without this flush, GetXml could still
        // show the old values.
        layers.FlushPendingLayerParameterChanges();
        string xml = shell.SvgViewModel.SelectedSvg.Formatter.GetXml();
        // The material's power belongs to layer1, while the label and power 30 come from the added
        // layer.
        Assert.Contains($"inkscape:power=\"{material.Power}\"", xml);
        Assert.Contains("inkscape:label=\"Gravação\"", xml);
        Assert.Contains("inkscape:power=\"30\"", xml);
        window.Close();
        await UserSvgFiles.Instance.UnloadAllSvgFiles();
    }
}

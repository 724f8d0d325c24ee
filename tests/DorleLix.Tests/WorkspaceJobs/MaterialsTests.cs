/*
 * Drives the Cartesian window's Materials page through its commands and checks the materials
 * catalog directly. Each test points Common.CaminhosArquivos.Materials at a fresh temporary file,
 * and Dispose restores the earlier path, so tests in the "Globals" collection do not see each
 * other's library edits. Shell builds the app's services through WorkspaceJobs.Shell.Cartesian and
 * then a CartesianViewModel whose Materials page factory gives every page a JsonFile dialog that
 * always answers one fixed path. For commands that wait on a confirmation dialog, the command is
 * started as a task, the dialog's button is pressed, and only then is the task awaited.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Cartesian;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using GcodeMode = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon.GcodeMode;

namespace DorleLix.Tests.WorkspaceJobs;

/// <summary>The Materials page of the Cartesian window, its JSON files answered from the test.</summary>
[Collection("Globals")]
public class MaterialsTests : IDisposable
{
    /// <summary>
    /// Captured when the test class is built, before any test replaces the path.
    /// </summary>
    private readonly string _materials = Common.CaminhosArquivos.Materials;

    public void Dispose() => Common.CaminhosArquivos.Materials = _materials;

    /// <summary>
    /// Both pickers answer the same path, so the file an export writes is the one a later import
    /// reads.
    /// </summary>
    private sealed class JsonFile(string path) : IFileDialogService
    {
        // The headless window's storage provider hands out the platform's own file object.
        private IStorageFile File => new Avalonia.Controls.Window().StorageProvider.TryGetFileFromPathAsync(path).Result;
        public Task<IStorageFile> OpenFilePickerAsync(FilePickerOpenOptions options) => Task.FromResult(File);
        public Task<IStorageFile> SaveFilePickerAsync(FilePickerSaveOptions options) => Task.FromResult(File);
    }

    private static CartesianViewModel Shell(string json)
    {
        // A fresh file for each shell, so no library edits from an earlier test are loaded.
        Common.CaminhosArquivos.Materials = Path.Combine(Directory.CreateTempSubdirectory("materials").FullName, "materials.json");
        WorkspaceJobs.Shell.Cartesian();
        var dialog = new JsonFile(json);
        // The window calls this factory with its machine type; the manager comes from
        // App.Services, while the dialog is the test's own.
        Func<MachineType, MaterialsViewModel> page = type =>
            new MaterialsViewModel(type, App.Services.GetRequiredService<MaterialsManager>(), dialog);
        return ActivatorUtilities.CreateInstance<CartesianViewModel>(App.Services, page);
    }

    [AvaloniaFact(Timeout = 60000)]
    public async Task Library_is_edited_sorted_filtered_exported_imported_and_restored()
    {
        // GetTempFileName creates an empty file, which serves as both the export target and the
        // import source.
        string json = Path.GetTempFileName();
        var page = Shell(json).MaterialsViewModel;
        // Single throws unless exactly one listed material has the name, so each lookup also
        // checks for duplicates.
        Material Find(string name) => page.Materials.Single(m => m.Name == name);

        // Add, edit, duplicate, delete.
        page.AddCommand.Execute().Subscribe();
        (page.EditName, page.EditSpec, page.EditType, page.EditVelocity, page.EditPower) = ("MDF X", "3 mm", "Corte", 10, 90);
        page.SaveEditCommand.Execute().Subscribe();
        // The lowercase search text still lists "MDF X", which the next Find depends on.
        page.SearchText = "mdf x";
        page.EditCommand.Execute(Find("MDF X")).Subscribe();
        page.EditPower = 80;
        page.SaveEditCommand.Execute().Subscribe();
        Assert.Equal(80, Find("MDF X").Power);
        // The copy is named with a " (2)" suffix and keeps the edited power of 80.
        page.DuplicateCommand.Execute(Find("MDF X")).Subscribe();
        Assert.Equal(80, Find("MDF X (2)").Power);
        // Awaiting before pressing Yes would wait on a dialog nobody answers, so the task is held
        // and awaited afterwards.
        var deleting = page.DeleteCommand.Execute(Find("MDF X (2)")).ToTask();
        page.DeleteDialog.YesCommand.Execute().Subscribe();
        await deleting;
        Assert.Equal("MDF X", Assert.Single(page.Materials).Name);

        // Sort and filter by type.
        page.SearchText = "";
        page.SortCommand.Execute(MaterialSortColumn.Power).Subscribe();
        // Pressing the same column twice gives the highest power first, as the next assertion
        // expects.
        page.SortCommand.Execute(MaterialSortColumn.Power).Subscribe();
        Assert.Equal(page.Materials.Max(m => m.Power), page.Materials[0].Power);
        // One turn of the type filter leaves only materials of type "Corte".
        page.RotateTypeFilterCommand.Execute().Subscribe();
        Assert.NotEmpty(page.Materials);
        Assert.All(page.Materials, m => Assert.Equal("Corte", m.Type));

        // Export the new one, delete it, import it back.
        page.SearchText = "mdf x";
        // Only materials marked for export are written to the file.
        Find("MDF X").IsSelectedForExport = true;
        await page.ExportCommand.Execute();
        Assert.Contains("MDF X", File.ReadAllText(json));
        deleting = page.DeleteCommand.Execute(Find("MDF X")).ToTask();
        page.DeleteDialog.YesCommand.Execute().Subscribe();
        await deleting;
        // The "mdf x" search is still active, so removing its only match empties the list.
        Assert.Empty(page.Materials);
        var importing = page.ImportCommand.Execute().ToTask();
        // The import dialog opens after the file is read, so the test waits for it before pressing
        // Import.
        await WorkspaceJobs.Shell.Until(() => page.ImportDialog.IsOpen);
        page.ImportDialog.ImportCommand.Execute().Subscribe();
        await importing;
        Assert.Equal(80, Find("MDF X").Power);

        // An edited default is restored; the factory list comes back after a delete.
        page.SearchText = "";
        // Clears the type filter left by the rotation, so presets of every type are listed again.
        page.TypeFilter = GcodeMode.None;
        var preset = page.Materials.First(m => m.HasBaseline);
        page.EditCommand.Execute(preset).Subscribe();
        page.EditPower = preset.Power + 1;
        page.SaveEditCommand.Execute().Subscribe();
        // Read again by Id after the save, since the assertion checks the entry the list now
        // holds.
        preset = page.Materials.Single(m => m.Id == preset.Id);
        Assert.True(preset.IsEdited);
        var restoring = page.RestoreDefaultCommand.Execute(preset).ToTask();
        page.RestoreDefaultDialog.YesCommand.Execute().Subscribe();
        await restoring;
        Assert.Equal(preset.Baseline.Power, page.Materials.Single(m => m.Id == preset.Id).Power);
        int count = page.Materials.Count;
        deleting = page.DeleteCommand.Execute(preset).ToTask();
        page.DeleteDialog.YesCommand.Execute().Subscribe();
        await deleting;
        // Factory defaults come back through the same import dialog as a file import.
        var factory = page.RestoreFactoryDefaultsCommand.Execute().ToTask();
        await WorkspaceJobs.Shell.Until(() => page.ImportDialog.IsOpen);
        page.ImportDialog.ImportCommand.Execute().Subscribe();
        await factory;
        Assert.Equal(count, page.Materials.Count);
    }

    [AvaloniaFact(Timeout = 60000)]
    public async Task Test_grid_opens_in_the_workspace_one_layer_per_square()
    {
        var shell = Shell(null);
        var page = shell.MaterialsViewModel;
        (page.PowerSteps, page.SpeedSteps, page.EnableLegend) = (2, 3, false);

        page.GenerateSvgTestCommand.Execute().Subscribe();

        await WorkspaceJobs.Shell.Until(() => shell.SvgViewModel.SelectedSvg != null && shell.CurrentView == shell.SvgViewModel);
        var layers = shell.SvgViewModel.LayerManager.Layers;
        Assert.Equal(6, layers.Count);
        Assert.Contains(layers, l => l.LayerParameters.Potency == 100 && l.LayerParameters.Velocity == 80);
        // Unloads the generated document so later tests start with an empty workspace.
        await UserSvgFiles.Instance.UnloadAllSvgFiles();
    }

    [Fact]
    public void Catalog_seeds_a_model_once_keeps_edits_in_its_file_and_imports_by_identity()
    {
        Common.CaminhosArquivos.Materials = Path.Combine(Directory.CreateTempSubdirectory("materials").FullName, "materials.json");
        var manager = new MaterialsManager();
        var presets = manager.GetMaterials(MachineModel.DueFlow).ToList();
        // The deletion is written to the temporary materials file.
        manager.Delete(MachineModel.DueFlow, presets[0].Id);

        // A deleted preset does not come back on the next load.
        var reloaded = new MaterialsManager();
        Assert.Equal(presets.Count - 1, reloaded.GetMaterials(MachineModel.DueFlow).Count);
        Assert.Equal(presets.Count, reloaded.GetFactoryDefaults(MachineModel.DueFlow).Count);

        // Same name, type and spec replace the values (the preset becomes edited); otherwise added.
        var same = presets[1];
        var incoming = new Material { Name = same.Name, Spec = same.Spec, Type = same.Type, Power = same.Power + 1, Velocity = same.Velocity, Passes = same.Passes, QPulseUs = same.QPulseUs };
        // The tuple reads as (added, replaced): a matching name, type and spec replaces the values
        // of the existing preset.
        Assert.Equal((0, 1), reloaded.Import(MachineModel.DueFlow, [incoming], replaceExisting: true));
        Assert.True(reloaded.GetMaterials(MachineModel.DueFlow).Single(m => m.Id == same.Id).IsEdited);
        // With replaceExisting false, the same material is added as a new entry instead.
        Assert.Equal((1, 0), reloaded.Import(MachineModel.DueFlow, [incoming], replaceExisting: false));

        // The Pro's 3 mm plywood cut is slow at full power, as the other model's is.
        foreach (var model in new[] { MachineModel.RalneLin, MachineModel.RalneLinPro })
            Assert.Equal((8d, 100d), reloaded.GetFactoryDefaults(model).Where(m => m.Spec == "3mm, Amapá").Select(m => (m.Velocity, m.Power)).Single());
    }
}

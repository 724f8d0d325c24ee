using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Materials;

/// <summary>
/// Row in the material import dialog. Wraps a candidate <see cref="Material"/>
/// with a selection checkbox bound to the UI.
/// </summary>
public class MaterialImportRow
{
    public MaterialImportRow(Material material)
    {
        Material = material;
        // Every candidate starts ticked. This is a plain property that raises no change
        // notification, so bulk changes go through RefreshRows.
        IsSelected = true;
    }

    public Material Material { get; }
    public bool IsSelected { get; set; }
}

/// <summary>
/// Result of the material import dialog. <see cref="Materials"/> contains the
/// candidates the user asked to import; <see cref="ReplaceExisting"/> controls
/// whether material ids already present in the destination folder should be
/// overwritten or skipped.
/// </summary>
public record MaterialImportSelection(
    IReadOnlyList<Material> Materials,
    bool ReplaceExisting);

/// <summary>
/// ViewModel for the material picker dialog.
///
/// The host is responsible for scanning a source for candidate materials,
/// calling <see cref="OpenAsync"/> with that list, and persisting the
/// selection once it resolves.
/// </summary>
public class MaterialImportDialogViewModel : ViewModelBase
{
    [Reactive] public bool IsOpen { get; set; }

    /// <summary>
    /// "Substituir existentes" toggle. Reset to true each time the dialog
    /// is opened.
    /// </summary>
    [Reactive] public bool ReplaceExisting { get; set; }

    [Reactive] public string Title { get; set; } = "Importar materiais";
    [Reactive] public string Description { get; set; } =
        "Selecione os materiais que deseja trazer para a biblioteca.";
    [Reactive] public string ActionLabel { get; set; } = "Importar";

    [Reactive] public bool UsesQPulse { get; set; }

    /// <summary>
    /// Select-all checkbox state mirror. Changes are pushed into every
    /// row's IsSelected so the bulk toggle works without per-row two-way
    /// binding gymnastics.
    /// </summary>
    [Reactive] public bool SelectAllRows { get; set; }

    public ObservableCollection<MaterialImportRow> Rows { get; } = new();

    public ReactiveCommand<Unit, Unit> ImportCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private event Action<MaterialImportSelection?>? ResultRequested;

    public MaterialImportDialogViewModel()
    {
        ImportCommand = ReactiveCommand.Create(() =>
        {
            // The snapshot is taken at click time. If nothing is ticked, this is an empty list,
            // not null, so it stays distinct from a cancel.
            var selected = Rows.Where(r => r.IsSelected).Select(r => r.Material).ToList();
            Close(new MaterialImportSelection(selected, ReplaceExisting));
        });
        // A null result means the user cancelled.
        CancelCommand  = ReactiveCommand.Create(() => Close(null));

        // Keep rows in lock-step with the select-all checkbox.
        this.WhenAnyValue(x => x.SelectAllRows)
            .Skip(1)
            .Subscribe(select =>
            {
                foreach (var row in Rows)
                    row.IsSelected = select;
                // ObservableCollection doesn't propagate item-property
                // changes, so force a refresh by rebuilding the row models.
                RefreshRows();
            });
    }

    /// <summary>
    /// Shows the dialog with the candidate list and resolves with the user's
    /// selection when Importar / Cancelar is pressed. The returned selection
    /// contains only the rows whose <see cref="MaterialImportRow.IsSelected"/>
    /// flag was set at the time of the click.
    /// </summary>
    public Task<MaterialImportSelection?> OpenAsync(
        IReadOnlyList<Material> candidates,
        string title = "Importar materiais",
        string description = "Selecione os materiais que deseja trazer para a biblioteca.",
        string actionLabel = "Importar")
    {
        Title = title;
        Description = description;
        ActionLabel = actionLabel;

        // Previous candidates are dropped. Duplicate entries in candidates each get their own row.
        Rows.Clear();
        foreach (var c in candidates)
            Rows.Add(new MaterialImportRow(c));

        ReplaceExisting = true;
        // If the flag was already true, no change fires and no refresh happens. The rows are
        // already ticked by their constructor anyway.
        SelectAllRows = true;

        var tcs = new TaskCompletionSource<MaterialImportSelection?>();
        // The handler detaches itself on the first result, so a later Close cannot complete this
        // task twice. If OpenAsync is called again before closing, every pending task resolves
        // with the same result.
        ResultRequested += Resolve;
        IsOpen = true;
        return tcs.Task;

        void Resolve(MaterialImportSelection? result)
        {
            ResultRequested -= Resolve;
            tcs.SetResult(result);
        }
    }

    private void Close(MaterialImportSelection? result)
    {
        // The dialog is marked closed before the awaiting code resumes.
        IsOpen = false;
        // With no pending OpenAsync, this does nothing.
        ResultRequested?.Invoke(result);
    }

    private void RefreshRows()
    {
        // ObservableCollection<T> doesn't propagate per-item-property changes,
        // but the rebuild triggers a CollectionChanged that the ItemsControl
        // responds to. The same row instances are re-added, so their
        // selection flags are kept.
        var copy = Rows.ToList();
        Rows.Clear();
        foreach (var row in copy) Rows.Add(row);
    }
}

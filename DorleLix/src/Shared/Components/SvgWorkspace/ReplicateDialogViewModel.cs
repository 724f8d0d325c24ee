/*
 * Holds the state of a dialog that asks for grid rows, columns and a gap in millimetres for
 * replicating a selection. Open and Close only toggle IsOpen. ConfirmCommand clamps the values,
 * passes them to the OnConfirm callback and then closes, while CancelCommand only closes.
 * TotalTiles and HasNote are computed, so the constructor raises their change notifications.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Diálogo "replicar em grade" — o painel flutuante pede Linhas e Colunas da grade.
/// </summary>
public sealed class ReplicateDialogViewModel : ViewModelBase
{
    [Reactive] public bool IsOpen { get; set; }
    [Reactive] public string Title { get; set; } = "Replicar por ladrilhos";
    [Reactive] public string ConfirmLabel { get; set; } = "Replicar";
    [Reactive] public string GapHint { get; set; } =
        "Vão borda a borda entre um ladrilho e o próximo (a seleção inteira conta como um ladrilho só)";
    [Reactive] public string Note { get; set; } = string.Empty;

    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    [Reactive] public int Rows { get; set; } = 2;
    [Reactive] public int Columns { get; set; } = 2;
    /// <summary>Vão entre um ladrilho e o próximo, em mm, borda a borda.</summary>
    [Reactive] public double GapMm { get; set; } = 5;

    /// <summary>Quantos ladrilhos a grade produz no total.</summary>
    public int TotalTiles => Math.Max(1, Rows) * Math.Max(1, Columns);

    /// <summary>
    /// Receives rows, columns and gap after clamping; when it is unset, confirming only closes the
    /// dialog.
    /// </summary>
    public Action<int, int, double>? OnConfirm { get; set; }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public ReplicateDialogViewModel()
    {
        ConfirmCommand = ReactiveCommand.Create(Confirm);
        CancelCommand = ReactiveCommand.Create(Close);

        // TotalTiles has no setter, so without this bindings would keep showing the old count
        // after Rows or Columns change.
        this.WhenAnyValue(x => x.Rows, x => x.Columns)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(TotalTiles)));

        this.WhenAnyValue(x => x.Note)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(HasNote)));
    }

    public void Open() => IsOpen = true;
    public void Close() => IsOpen = false;

    private void Confirm()
    {
        // Example: Rows 0, Columns 3 and GapMm -2 reach the callback as 1, 3 and 0.
        OnConfirm?.Invoke(Math.Max(1, Rows), Math.Max(1, Columns), Math.Max(0, GapMm));
        Close();
    }
}

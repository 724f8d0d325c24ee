/*
 * Holds a distribute dialog's open state and millimetre inputs; confirming hands gap, width and
 * height to OnConfirm and closes, while cancelling only closes.
 */
using System;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public sealed class DistributeDialogViewModel : DorleLix.Modules.Shared.ViewModels.ViewModelBase
{
    [ReactiveUI.Fody.Helpers.Reactive] public bool IsOpen { get; set; }
    [ReactiveUI.Fody.Helpers.Reactive] public double GapMm { get; set; } = 5;
    [ReactiveUI.Fody.Helpers.Reactive] public double AreaWidthMm { get; set; }
    [ReactiveUI.Fody.Helpers.Reactive] public double AreaHeightMm { get; set; }

    /// <summary>
    /// Takes gap, area width and area height in that order; if null, confirming just closes the
    /// dialog.
    /// </summary>
    public Action<double, double, double>? OnConfirm { get; set; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ConfirmCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

    public DistributeDialogViewModel()
    {
        ConfirmCommand = ReactiveCommand.Create(Confirm);
        CancelCommand = ReactiveCommand.Create(Close);
    }

    public void Open() => IsOpen = true;
    public void Close() => IsOpen = false;

    private void Confirm()
    {
        // Negative inputs are clamped to zero, so a gap of -2 arrives as 0; the callback runs
        // before Close, while IsOpen is still true.
        OnConfirm?.Invoke(Math.Max(0, GapMm), Math.Max(0, AreaWidthMm), Math.Max(0, AreaHeightMm));
        Close();
    }
}

using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace DorleLix.Modules.Shared.Components.FileDropdown;

/// <summary>
/// Code-behind for the FileDropdown control — focuses the rename textbox
/// when the flyout opens and submits the rename on Enter. No business
/// logic lives here — every action routes through the VM.
/// </summary>
public partial class FileDropdown : UserControl
{
    public FileDropdown()
    {
        InitializeComponent();
    }

    private void RenameFlyout_Opening(object? sender, System.EventArgs e)
    {
        if (DataContext is not FileDropdownViewModel vm) return;
        vm.BeginRename();

        // Defer focus until the flyout content is measured/arranged.
        Dispatcher.UIThread.Post(() =>
        {
            RenameTextBox.Focus();
            RenameTextBox.SelectAll();
        });
    }

    private void RenameTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not FileDropdownViewModel vm) return;
        // ReactiveCommand.Execute does nothing until subscribed, so Subscribe is what runs the
        // rename. The null check covers a view model without rename support, whose button is
        // hidden.
        vm.RenameSelectedCommand?.Execute(vm.EditingName).Subscribe();
        // The flyout closes on Enter even when no rename command exists.
        RenameButton.Flyout?.Hide();
    }
}

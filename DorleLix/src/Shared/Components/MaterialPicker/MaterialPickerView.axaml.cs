/*
 * Handles taps on material rows by running the view model's select command with the tapped row's
 * material.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DorleLix.Modules.Shared.Pages.Materials;

namespace DorleLix.Modules.Shared.Components.MaterialPicker;

public partial class MaterialPickerView : UserControl
{
    public MaterialPickerView()
    {
        InitializeComponent();
    }

    private void MaterialRow_Tapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored unless they come from a Border bound to a Material while the view's
        // DataContext is a MaterialsViewModel.
        if (sender is Border b && b.DataContext is Material mat && DataContext is MaterialsViewModel vm)
        {
            // Subscribes with no handlers, so the command's output is discarded.
            vm.SelectCommand.Execute(mat).Subscribe();
        }
    }
}

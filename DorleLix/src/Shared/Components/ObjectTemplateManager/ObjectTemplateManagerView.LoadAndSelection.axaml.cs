/*
 * Connects the view to its view model: on the first Loaded event it starts the view model's
 * asynchronous load, selection changes pass the ListBox's full selection to ApplySelectedIds, and
 * a pointer press on the empty list clears the selection.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DorleLix.Modules.Shared.Components.ObjectTemplateManager;

public partial class ObjectTemplateManagerView
{
    /// <summary>
    /// Set once the Loaded handler is attached, so it is attached at most once per instance.
    /// </summary>
    private bool _subscribedLoaded;

    public ObjectTemplateManagerView()
    {
        InitializeComponent();
        SubscribeLoadedOnce();
    }

    private void SubscribeLoadedOnce()
    {
        if (_subscribedLoaded) return;
        _subscribedLoaded = true;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Detached before loading, so a later Loaded event does not start another load; the
        // returned task is not awaited.
        Loaded -= OnLoaded;

        if (DataContext is ObjectTemplateManagerViewModel vm)
            _ = vm.LoadAsync();
    }

    private void OnObjectListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ObjectTemplateManagerViewModel vm)
            return;

        if (sender is not ListBox lb)
            return;

        // Use ListBox.SelectedItems (authoritative) rather than e.AddedItems.
        vm.ApplySelectedIds(lb.SelectedItems);
    }

    private void OnEmptyListPointerDown(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ObjectTemplateManagerViewModel vm)
            return;

        // Clear multi-selection explicitly.
        vm.ClearSelection();
    }
}

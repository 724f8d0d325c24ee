/*
 * Code-behind for a reactive user control bound to a ConnectionsViewModel. The constructor loads
 * the markup and subscribes to the attach-to-visual-tree event. The list box selection handler
 * reads the string Tag of the first newly selected ListBoxItem and switches on it.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Galvo.Pages.Connection
{
    public partial class ConnectionsView : ReactiveUserControl<ConnectionsViewModel>
    {
        public ConnectionsView()
        {
            InitializeComponent();
            this.AttachedToVisualTree += ConnectionsView_AttachedToVisualTree;
        }

        void ConnectionsView_AttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            var vm = DataContext as ConnectionsViewModel;
        }

        private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Returns early until the DataContext is a ConnectionsViewModel, so selection changes
            // before the view model is set are ignored.
            if (DataContext is not ConnectionsViewModel _) return;
            // Only ListBoxItem entries pass this check, so bound data objects in AddedItems are
            // skipped.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is ListBoxItem lbi)
            {
                // A missing or non-string Tag becomes null and matches no case.
                var tag = lbi.Tag as string;
                switch (tag)
                {
                    case "Maquinas":
                    case "Gcode":
                        break;
                }
            }
        }
    }
}

/*
 * Avalonia reactive view for ConnectionsViewModel that reacts to two events. It checks its view
 * model each time it joins the visual tree, and on list selection it reads the string Tag of the
 * first newly selected ListBoxItem to tell "Maquinas" from "Gcode".
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using DorleLix;
using DorleLix.Modules.Cartesian;
using DorleLix.Modules.Cartesian.Pages.Connection.Components;
using System.Reactive.Linq;

namespace DorleLix.Modules.Cartesian.Pages.Connection
{
    public partial class ConnectionsView : ReactiveUserControl<ConnectionsViewModel>
    {
        public ConnectionsView()
        {
            this.InitializeComponent();
            // The handler runs on every attachment to the visual tree, so the DataContext is
            // checked then rather than at construction.
            this.AttachedToVisualTree += ConnectionsView_AttachedToVisualTree;
        }

        private void ConnectionsView_AttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            if (DataContext is ConnectionsViewModel vm)
            {
            }
        }

        private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ConnectionsViewModel vm && e.AddedItems.Count > 0)
            {
                // Only the first added item is examined. If the ListBox holds data objects instead
                // of ListBoxItem containers, the cast yields null and the selection is ignored.
                var selected = e.AddedItems[0] as ListBoxItem;
                if (selected != null)
                {
                    string? tag = selected.Tag as string;
                    // String equality here is ordinal and case-sensitive, and a missing or
                    // non-string Tag matches neither value.
                    if (tag == "Maquinas")
                    {
                    }
                    if (tag == "Gcode")
                    {
                    }
                }
            }
        }
    }
}

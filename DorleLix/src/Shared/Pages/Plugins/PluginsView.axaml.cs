/*
 * Avalonia code-behind for a reactive user control typed to PluginsViewModel, which only loads its
 * markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
#pragma warning disable CS0169
#pragma warning disable CS0414
#pragma warning disable CS0649

namespace DorleLix.Modules.Shared.Pages.Plugins
{
    public partial class PluginsView : ReactiveUserControl<PluginsViewModel>
    {
        public PluginsView()
        {
            // Loads the paired XAML markup into this control.
            InitializeComponent();
        }
    }
}

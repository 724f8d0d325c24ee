/*
 * Avalonia user control whose constructor builds its visual tree by loading the matching XAML
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DorleLix.Modules.Galvo.Pages.Settings.Components
{
    public partial class WorkAreaSettingsView : UserControl
    {
        public WorkAreaSettingsView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}

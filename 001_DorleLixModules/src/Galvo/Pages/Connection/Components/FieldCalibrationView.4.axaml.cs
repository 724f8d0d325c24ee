using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

public partial class FieldCalibrationView : UserControl
{
    public FieldCalibrationView()
    {
        // Loads the markup, so the mark and value-row templates become resources.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

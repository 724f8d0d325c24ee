using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DorleLix.Modules.Galvo.Pages.Connection.Models;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

public partial class FieldCalibrationView : UserControl
{
    public FieldCalibrationView()
    {
        // Loads the markup; FieldCanvas and other named elements exist only after this.
        InitializeComponent();
    }
}

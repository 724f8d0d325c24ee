namespace DorleLix.Modules.Galvo.Pages.Settings.Components;

using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;


/// <summary>
/// View que representa a aba "G-Code Generation" da modal Galvo Settings.
/// </summary>
public partial class GCodeGenerationSettingsView : UserControl
{
    public GCodeGenerationSettingsView()
    {
        this.InitializeComponent();
    }
}

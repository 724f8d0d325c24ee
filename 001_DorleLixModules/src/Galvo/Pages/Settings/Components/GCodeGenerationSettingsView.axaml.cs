namespace DorleLix.Modules.Galvo.Pages.Settings.Components;

using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;


/// <summary>
/// View que representa a aba "G-Code Generation" da modal Galvo Settings.
/// </summary>
public class GCodeGenerationSettingsView : UserControl
{
    public GCodeGenerationSettingsView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Passing false skips AvaloniaXamlLoader, so the control gets none of its markup content.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

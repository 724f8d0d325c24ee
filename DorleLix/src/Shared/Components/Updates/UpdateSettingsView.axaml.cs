/*
 * Code-behind for an Avalonia user control that loads its XAML layout and provides a shared
 * converter that turns a boolean into on/off label text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using Avalonia.Controls.Templates;

namespace DorleLix.Modules.Shared.Components.Updates;

public partial class UpdateSettingsView : UserControl
{
    public UpdateSettingsView(){InitializeComponent();}

    /// <summary>
    /// Maps true to "Ativado" and false to "Desativado"; one static instance is shared by every
    /// use.
    /// </summary>
    public static readonly IValueConverter OnOffText =
        new FuncValueConverter<bool, string>(on => on ? "Ativado" : "Desativado");
}

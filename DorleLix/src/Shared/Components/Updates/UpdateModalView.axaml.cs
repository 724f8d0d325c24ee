/*
 * Avalonia user control whose constructor only loads the control's paired XAML markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DorleLix.Modules.Shared.Components.Updates;

public partial class UpdateModalView : Avalonia.Controls.UserControl
{
    public UpdateModalView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor builds its layout from the paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DorleLix.Modules.Shared.Components.Account;

public partial class AccountModalView : UserControl
{
    public AccountModalView()
    {
        // Loads the XAML tree; named controls exist only after this call.
        InitializeComponent();
    }
}

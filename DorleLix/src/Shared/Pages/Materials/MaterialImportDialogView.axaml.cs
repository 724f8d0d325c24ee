/*
 * Avalonia user control whose constructor only loads its markup-defined layout via
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Materials;

public partial class MaterialImportDialogView : UserControl
{
    public MaterialImportDialogView()
    {
        InitializeComponent();
    }
}

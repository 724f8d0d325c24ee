/*
 * Code-behind for the erode filter's Avalonia control, which loads its XAML layout on
 * construction.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public partial class ErodeFilterView : UserControl
{
	public ErodeFilterView()
	{
		InitializeComponent();
	}
}

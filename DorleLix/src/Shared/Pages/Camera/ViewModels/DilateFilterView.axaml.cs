/*
 * Code-behind for the dilate filter's Avalonia control, which loads its XAML layout on
 * construction.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public partial class DilateFilterView : UserControl
{
	public DilateFilterView()
	{
		InitializeComponent();
	}
}

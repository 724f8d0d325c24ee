/*
 * Exposes nullable lower and upper bounds for the red, green and blue channels as change-notifying
 * properties for a ColorThresholdFilter.
 */
using CameraDLL.Models.Filters;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public class ColorThresholdFilterViewModel : BaseFilterViewModel
{
	[Reactive]
	public int? RMin { get; set; }
	[Reactive]
	public int? RMax { get; set; }
	[Reactive]
	public int? GMin { get; set; }
	[Reactive]
	public int? GMax { get; set; }
	[Reactive]
	public int? BMin { get; set; }
	[Reactive]
	public int? BMax { get; set; }

	/// <summary>
	/// The filter is only passed to the base class, and no bound is set here, so all six start as
	/// null.
	/// </summary>
	public ColorThresholdFilterViewModel(ColorThresholdFilter filter) : base(filter)
	{
	}
}

/*
 * Exposes an erode filter's KSize and iteration count as nullable, change-notifying properties,
 * and passes the filter to the base view model.
 */
using CameraDLL.Models.Filters;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public class ErodeFilterViewModel : BaseFilterViewModel
{
	[Reactive]
	public int? KSize { get; set; }

	[Reactive]
	public int? Iterations { get; set; }

	public ErodeFilterViewModel(ErodeFilter filter) : base(filter)
	{
	}
}

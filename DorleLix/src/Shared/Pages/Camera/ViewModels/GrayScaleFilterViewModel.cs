/*
 * Wraps a GrayScaleFilter for the UI; it has no settings of its own and relies entirely on
 * BaseFilterViewModel.
 */
using CameraDLL.Models.Filters;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public class GrayScaleFilterViewModel : BaseFilterViewModel
{
    public GrayScaleFilterViewModel(GrayScaleFilter filter) : base(filter)
    {
    }
}

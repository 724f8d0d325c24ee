/*
 * Wraps a GaussianBlurFilter for the UI by handing it to the base class and exposing KSize and
 * SigmaX as reactive properties that raise change notifications.
 */
using CameraDLL.Models.Filters;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public class GaussianBlurFilterViewModel : BaseFilterViewModel
{
    /// <summary>
    /// Both values are null until assigned, because the constructor does not copy them from the
    /// filter.
    /// </summary>
    [Reactive] public int? KSize { get; set; }
    [Reactive] public float? SigmaX { get; set; }
    
    public GaussianBlurFilterViewModel(CameraDLL.Models.Filters.GaussianBlurFilter filter) : base(filter)
    {
    }
}

/*
 * Holds editable, nullable filter parameters as reactive properties for binding; the wrapped
 * filter goes to the base class, and the constructor adds a validation rule on MaxThreshold.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using CameraDLL.Models.Filters;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;
public class CannyFilterViewModel : BaseFilterViewModel
{
    [Reactive] public int? MinThreshold { get; set; }
    [Reactive] public int? MaxThreshold { get; set; }
    [Reactive] public int? ApertureSize { get; set; }
    [Reactive] public bool? L2Gradient { get; set; }

    /// <summary>
    /// Fixed aperture choices for the UI to offer.
    /// </summary>
    public ObservableCollection<int> ApertureSizes { get; } = [3, 5, 7];

    public CannyFilterViewModel(CannyFilter filter) : base(filter)
    {
        // Passes when either threshold is null or max >= min; for example, min 50 with max 40
        // fails.
        this.ValidationRule(vm => vm.MaxThreshold,
        (int? max) => MinThreshold == null || max == null || max >= MinThreshold,
        "Max threshold deve ser >= MinThreshold");
    }
}

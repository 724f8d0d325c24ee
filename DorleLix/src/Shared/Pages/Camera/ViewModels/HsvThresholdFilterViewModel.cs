/*
 * Wraps an HsvThresholdFilter for binding, exposing minimum and maximum hue, saturation and value
 * bounds as nullable properties that raise change notifications.
 */
using CameraDLL.Models.Filters;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public class HsvThresholdFilterViewModel : BaseFilterViewModel
{
    [Reactive]
    public int? HMin { get; set; }

    [Reactive]
    public int? HMax { get; set; }

    [Reactive]
    public int? SMin { get; set; }

    [Reactive]
    public int? SMax { get; set; }

    [Reactive]
    public int? VMin { get; set; }

    [Reactive]
    public int? VMax { get; set; }

    /// <summary>
    /// Hands the filter to the base class; the six bounds are not set here, so they start as null.
    /// </summary>
    public HsvThresholdFilterViewModel(HsvThresholdFilter filter) : base(filter)
    {
    }
}

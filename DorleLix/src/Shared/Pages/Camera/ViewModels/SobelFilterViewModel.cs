/*
 * View model for Sobel filter settings that keeps the two derivative orders from both being zero.
 */
using System.Collections.ObjectModel;
using CameraDLL.Models.Filters;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public class SobelFilterViewModel(SobelFilter filter) : BaseFilterViewModel(filter)
{
    private int? _dx;
    private int? _dy;
    public int? Dx
    {
        get => _dx;
        set
        {
            this.RaiseAndSetIfChanged(ref _dx, value);
            // If both orders are zero, Dy is forced to 1. Dy's own check then sees a non-zero
            // value, so the setters do not recurse further, and null never counts as zero.
            if (_dx == 0 && _dy == 0)
                Dy = 1;
        }
    }
    
    public int? Dy
    {
        get => _dy;
        set
        {
            this.RaiseAndSetIfChanged(ref _dy, value);
            if (_dx == 0 && _dy == 0)
                Dx = 1;
        }
    }
    
    [Reactive] public int? KSize { get; set; }
    /// <summary>
    /// Kernel sizes offered for selection.
    /// </summary>
    public ObservableCollection<int> KSizes { get; } = [3, 5, 7];
    [Reactive] public float? Scale { get; set; }
    [Reactive] public float? Delta { get; set; }
}

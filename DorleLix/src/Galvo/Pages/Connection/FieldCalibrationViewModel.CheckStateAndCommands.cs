/*
 * Declares the bindable state and commands for one partial of a field calibration view model:
 * check-phase settings, check marks, tolerance, result fields, and template, scan, mark and
 * correction commands. Each [Reactive] property has change notification woven into its setter by
 * ReactiveUI.Fody, so bound views update when it is assigned. The file holds no logic.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using Avalonia.Media;
using DorleLix.Modules.Galvo.Calibration;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo.Pages.Connection;

public sealed partial class FieldCalibrationViewModel
{
    [Reactive] public int CheckColorIndex { get; set; }
    /// <summary>
    /// The private setter means only this class changes the drawing color, which starts as
    /// DodgerBlue.
    /// </summary>
    [Reactive] public Color CheckDrawingColor { get; private set; } = Colors.DodgerBlue;
    [Reactive] public int CheckAlignModeIndex { get; set; }
    [Reactive] public double CheckOffsetXMm { get; set; }
    [Reactive] public double CheckOffsetYMm { get; set; }
    [Reactive] public double CheckRotationDeg { get; set; }

    /// <summary>
    /// A get-only property can be assigned only in a constructor or initializer. Each command here
    /// must therefore be created in this class's constructor, or it stays null.
    /// </summary>
    public ReactiveUI.ReactiveCommand<Unit, Unit> OpenCheckPhotoCommand { get; }

    /// <summary>
    /// The get-only collection is never replaced, so a view binds to it once and then sees only
    /// item changes. It starts empty.
    /// </summary>
    public ObservableCollection<ScanMarkItem> CheckMarks { get; } = [];
    /// <summary>
    /// With a private setter, the selection and its text can only be changed by this class, not
    /// written back by the view.
    /// </summary>
    [Reactive] public ScanMarkItem? SelectedCheckMark { get; private set; }
    [Reactive] public string SelectedCheckMarkText { get; private set; } = "";
    [Reactive] public bool ShowCheckMarks { get; set; } = true;
    public ReactiveUI.ReactiveCommand<Unit, Unit> IncludeCheckMarkCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ExcludeCheckMarkCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ResetCheckMarkCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ResetAllCheckMarksCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ComputeFromCheckCommand { get; }
    [Reactive] public string CheckComputeSummary { get; private set; } = "";
    public ReactiveUI.ReactiveCommand<Unit, Unit> PickPlateBorderCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ResetCheckAdjustCommand { get; }

    /// <summary>
    /// Starts at 0.01 mm and has a public setter, so the view can edit it.
    /// </summary>
    [Reactive] public double ToleranceMm { get; set; } = 0.01;   // mm

    [Reactive] public string ResultSummary { get; private set; } = "";

    [Reactive] public GridErrors? Errors { get; private set; }

    // 是否显示误差圈图
    [Reactive] public bool ShowErrorMap { get; private set; } = true;

    /// <summary>
    /// Only this class sets the result flag, because its setter is private.
    /// </summary>
    [Reactive] public bool HasResult { get; private set; }

    public ReactiveUI.ReactiveCommand<Unit, Unit> SaveTemplateCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> SaveTemplateSvgCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> RestoreTemplateDefaultsCommand { get; }

    public ReactiveUI.ReactiveCommand<Unit, Unit> OpenScanCommand { get; }

    public ReactiveUI.ReactiveCommand<Unit, Unit> ComputeCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> IncludeMarkCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ExcludeMarkCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ResetMarkCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ResetAllMarksCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> MeasureFromScanCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> SaveCorrectionCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> SaveAndApplyCorrectionCommand { get; }
}

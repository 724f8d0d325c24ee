namespace DorleLix.Modules.Shared.Pages.Camera.Components;

/// <summary>Side of the square calibration template, in mm, with the text shown for it.</summary>
public class CalibrationSize
{
    public int SizeMm { get; init; }

    public string DisplayName { get; init; } = string.Empty;

    public override string ToString() => DisplayName;
}

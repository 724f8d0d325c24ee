namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// How the loaded file's rings are drawn to fit the rings the machine made,
/// together with the quarter turns applied to the plate reference.
/// </summary>
/// <param name="MachineToPx">Carries machine x,y (mm) into where it is placed while the board is up for checking - a full placement transform.</param>
/// <param name="Mode">How the loaded file's rings are put into step with the rings the machine made.</param>
public sealed record CheckAlignment(
    double[] MachineToPx,
    CheckAlignMode Mode,
    int QuarterTurns,
    PlateAxisSide PinSide)
{
    /// <summary>Nothing while fine - otherwise a caution for showing beside the check. Kept with the rest of it, so putting it back later gives the same caution.</summary>
    public string? Warning { get; init; }

    /// <summary>Carries a point in the loaded file's plate reference back onto the machine's own.</summary>
    public (double X, double Y) PlateToMachine((double X, double Y) p)
        => TheoreticalOverlay.Turn(p, QuarterTurns);

    /// <summary>The reverse of that.</summary>
    public (double X, double Y) MachineToPlate((double X, double Y) p)
        => TheoreticalOverlay.Turn(p, 4 - QuarterTurns);
}

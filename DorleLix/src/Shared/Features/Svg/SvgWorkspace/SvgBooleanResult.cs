using Svg.Pathing;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Outcome of a boolean path operation in SVG user-unit space, ready to be written back as
/// the data of one new path element.
/// </summary>
public sealed class SvgBooleanResult
{
    /// <summary>Resulting path in the target's SVG user-unit space.</summary>
    public SvgPathSegmentList PathData { get; init; }

    /// <summary>True when the result must be filled with the even-odd rule.</summary>
    public bool UseEvenOdd { get; init; }

    /// <summary>
    /// Set only through Fail. A successful result keeps the default value.
    /// </summary>
    public SvgBooleanFailure Failure { get; init; }

    /// <summary>Optional context for the failure (offending element id or type).</summary>
    public string Detail { get; init; }

    /// <summary>
    /// Also requires PathData, so a result built by Fail never reports success.
    /// </summary>
    public bool Succeeded => Failure == SvgBooleanFailure.None && PathData != null;

    internal static SvgBooleanResult Fail(SvgBooleanFailure failure, string detail = null)
    {
        return new SvgBooleanResult { Failure = failure, Detail = detail };
    }
}

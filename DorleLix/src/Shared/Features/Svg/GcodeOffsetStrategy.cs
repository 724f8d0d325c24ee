namespace DorleLix.Modules.Shared.Features.Svg;

/// <summary>Como o deslocamento do G-code é definido.</summary>
public enum GcodeOffsetStrategy
{
    /// <summary>
    /// None applies no offset; the other values say where the offset comes from.
    /// </summary>
    None,
    Manual,
    CenterBboxInCanvas,
    ObjectOrigin
}

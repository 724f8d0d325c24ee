/*
 * Internal three-way text anchor (start, middle, end) for DXF import.
 */
namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

internal enum TextAnchor
{
    Start,
    Middle,
    End
}

/*
 * Immutable record holding SVG text, millimetre size, shape and layer counts, source unit and
 * warnings.
 */
using System.Collections.Generic;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

public sealed record DxfConversionResult(
    string SvgContent,
    double WidthMm,
    double HeightMm,
    int ShapeCount,
    int LayerCount,
    string SourceUnit,
    IReadOnlyList<string> Warnings);

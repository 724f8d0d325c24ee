using Avalonia.Media;
using Svg;
using System;
using System.Collections.Generic;
using System.Linq;
using AvaloniaRect = Avalonia.Rect;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Filters SVG elements based on whether they are within the canvas work area.
/// </summary>
public static class SvgCanvasAreaFilter
{
    /// <summary>
    /// Millimeters of slack kept around an object's bounds before it is treated as
    /// outside the work area.
    /// </summary>
    private const double ToleranceMm = 0.05;

    /// <summary>
    /// Finds TOP-LEVEL objects (the visual children of the layer groups) whose bounds do
    /// not touch the work area.
    /// </summary>
    public static List<SvgElement> FindObjectsOutsideArea(SvgDocument svgDoc, string svgPath)
    {
        List<SvgElement> outsideObjects = new List<SvgElement>();

        if (svgDoc == null)
        {
            return outsideObjects;
        }

        // Document-to-mm matrix
        Avalonia.Matrix documentToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(svgDoc, svgPath);

        // Area bounds in mm
        AvaloniaRect baseRect = ComputeAreaMm(svgDoc, documentToMm);
        // A zero or negative area reports nothing rather than every object.
        if (baseRect.Width <= 0 || baseRect.Height <= 0)
        {
            return outsideObjects;
        }

        IEnumerable<SvgElement> topLevelObjects = EnumerateTopLevelObjects(svgDoc);

        foreach (SvgElement element in topLevelObjects)
        {
            try
            {
                Geometry geometry = SvgElementGeometryBuilder.Build(element, documentToMm);
                // Elements without geometry are never reported as outside.
                if (geometry == null)
                {
                    continue;
                }

                // Bounds grow by 0.05 mm on each side, so an object that only grazes the edge
                // still counts as inside.
                AvaloniaRect objectBounds = geometry.Bounds.Inflate(ToleranceMm);
                // Only objects entirely outside are reported. Partly overlapping ones stay.
                if (!baseRect.Intersects(objectBounds))
                {
                    outsideObjects.Add(element);
                }
            }
            catch (Exception)
            {
                // Skip problematic geometry
            }
        }

        return outsideObjects;
    }

    /// <summary>
    /// Area bounds in mm from the ViewBox size scaled by the document-to-mm matrix.
    /// </summary>
    private static AvaloniaRect ComputeAreaMm(SvgDocument svgDoc, Avalonia.Matrix documentToMm)
    {
        // The area starts at the origin and uses only the scale terms. For example, a ViewBox
        // width of 210 with M11 = 1 gives 210 mm.
        return new AvaloniaRect(0, 0,
            svgDoc.ViewBox.Width * documentToMm.M11,
            svgDoc.ViewBox.Height * documentToMm.M22);
    }

    /// <summary>
    /// Enumerates TOP-LEVEL objects: the visual children of the layer groups.
    /// </summary>
    internal static IEnumerable<SvgElement> EnumerateTopLevelObjects(SvgDocument svgDoc)
    {
        // Only layer groups that are direct children of the root are used. Root elements outside a
        // layer are never returned.
        return svgDoc.Children.OfType<SvgGroup>()
            .Where(IsLayerGroup)
            .SelectMany(layer => layer.Children
                .OfType<SvgVisualElement>());
    }

    private static bool IsLayerGroup(SvgGroup group)
    {
        return SvgFormatter.SvgFormatterHelpers.GetAttributeValue(group, SvgFormatter.SvgLayerProperties.Attributes.GroupMode) ==
               SvgFormatter.SvgLayerProperties.LayerGroupMode;
    }
}

/*
 * Turns a PathModel into SVG path data with one M per non-empty subpath, L for straight segments,
 * C for curved ones and Z for closed subpaths; ToSegments parses that text back through the Svg
 * library.
 */
using Avalonia;
using Svg.Pathing;
using System;
using System.Globalization;
using System.Text;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

public static class SvgPathModelWriter
{
    public static string ToPathData(PathModel model)
    {
        var builder = new StringBuilder();
        foreach (var subpath in model.Subpaths)
        {
            if (subpath.Nodes.Count == 0)
            {
                continue;
            }

            var first = subpath.Nodes[0];
            builder.Append('M').Append(Pair(first.Position)).Append(' ');

            for (var segment = 0; segment < subpath.SegmentCount; segment++)
            {
                var from = subpath.SegmentStart(segment);
                var to = subpath.SegmentEnd(segment);
                // In a closed subpath, segment Nodes.Count - 1 is the wrap-around segment: if
                // straight it is not written and Z draws it, but if curved it is still written as
                // C.
                var isClosingClone = subpath.Closed && segment == subpath.Nodes.Count - 1;
                if (from.HandleOut is null && to.HandleIn is null)
                {
                    if (!isClosingClone)
                    {
                        builder.Append('L').Append(Pair(to.Position)).Append(' ');
                    }
                    continue;
                }

                // A missing handle falls back to its node's position, so a curve with one handle
                // still gets two control points.
                builder.Append('C')
                    .Append(Pair(from.HandleOut ?? from.Position)).Append(' ')
                    .Append(Pair(to.HandleIn ?? to.Position)).Append(' ')
                    .Append(Pair(to.Position)).Append(' ');
            }

            if (subpath.Closed)
            {
                builder.Append("Z ");
            }
        }

        return builder.ToString().TrimEnd();
    }

    public static SvgPathSegmentList ToSegments(PathModel model) => global::Svg.SvgPathBuilder.Parse(ToPathData(model));

    private static string Pair(Point point) => $"{Format(point.X)},{Format(point.Y)}";

    private static string Format(double value)
    {
        var text = value.ToString("0.######", CultureInfo.InvariantCulture);
        // Stops tiny negatives such as -0.0000001 from being written as "-0".
        return text == "-0" ? "0" : text;
    }
}

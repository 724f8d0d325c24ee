/*
 * Turns already-collected layers into one SVG string. Write sizes the root from the extents,
 * writes one g element per layer and sends each shape to WritePath or WriteText. Every coordinate
 * passes through the same Flip, so paths and text share one frame. Number fixes how every number
 * is written. Sanitize removes characters that would make the writer throw.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>
/// Serializes the geometry collected during conversion into an Inkscape-style SVG document.
/// Sizes are emitted in millimeters (one user unit is 1 mm), and y is flipped
/// from DXF (y-up) into SVG screen orientation.
/// </summary>
internal static class DxfSvgWriter
{
    private const string SvgNamespace = "http://www.w3.org/2000/svg";
    private const string InkscapeNamespace = "http://www.inkscape.org/namespaces/inkscape";
    /// <summary>
    /// This floor keeps the width, the height and the viewBox non-zero when the extents are zero in
    /// one direction, for example a drawing made of a single horizontal line.
    /// </summary>
    private const double MinExtentMm = 1.0;

    /// <summary>
    /// Maps DXF coordinates into SVG coordinates: x is shifted by the drawing's minimum x and y is
    /// mirrored around the drawing's maximum y.
    /// </summary>
    private readonly record struct Flip(double MinX, double MaxY)
    {
        /// <summary>
        /// Example with MinX 10 and MaxY 50: the DXF point (12, 40) becomes (2, 10), and the
        /// drawing's top edge lands on y = 0.
        /// </summary>
        public double X(double x) => x - MinX;
        public double Y(double y) => MaxY - y;
    }

    public static string Write(
        IReadOnlyList<ImportedLayer> layers,
        Extents extents,
        bool asLayers,
        out double widthMm,
        out double heightMm)
    {
        // The out values report the clamped sizes, so the caller sees exactly what went into the
        // width, height and viewBox attributes.
        widthMm = Math.Max(extents.Width, MinExtentMm);
        heightMm = Math.Max(extents.Height, MinExtentMm);
        var flip = new Flip(extents.MinX, extents.MaxY);

        var builder = new StringBuilder();
        // With CheckCharacters on, the writer throws on characters that are not valid in XML. That
        // is why layer names and text pass through Sanitize first.
        var settings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Indent = false,
            CheckCharacters = true
        };

        // Disposing the writer flushes its buffer into builder. The ToString call therefore has to
        // stay after this block, or the output may be cut short.
        using (XmlWriter xml = XmlWriter.Create(builder, settings))
        {
            xml.WriteStartElement("svg", SvgNamespace);
            // Declaring the prefix on the root lets the later inkscape attributes reuse it instead
            // of redeclaring the namespace on every group.
            xml.WriteAttributeString("xmlns", "inkscape", null, InkscapeNamespace);
            xml.WriteAttributeString("width", Number(widthMm) + "mm");
            xml.WriteAttributeString("height", Number(heightMm) + "mm");
            // The viewBox uses the same numbers as the millimeter width and height, so one user
            // unit equals 1 mm.
            xml.WriteAttributeString("viewBox", "0 0 " + Number(widthMm) + " " + Number(heightMm));

            for (int i = 0; i < layers.Count; i++)
            {
                ImportedLayer layer = layers[i];
                xml.WriteStartElement("g");
                if (asLayers)
                {
                    xml.WriteAttributeString("inkscape", "groupmode", InkscapeNamespace, "layer");
                }
                xml.WriteAttributeString("inkscape", "label", InkscapeNamespace, Sanitize(layer.Name));
                // Ids count from 1 by layer position. For example, the third layer gets "layer3"
                // in layer mode and "dxflayer3" otherwise.
                xml.WriteAttributeString("id", (asLayers ? "layer" : "dxflayer")
                    + (i + 1).ToString(CultureInfo.InvariantCulture));

                foreach (ImportedShape shape in layer.Shapes)
                {
                    // A shape that is neither a path nor a text falls through the switch and is
                    // not written at all.
                    switch (shape)
                    {
                        case ImportedPath path:
                            WritePath(xml, path, flip);
                            break;
                        case ImportedText text:
                            WriteText(xml, text, flip);
                            break;
                    }
                }

                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        return builder.ToString();
    }

    private static void WritePath(XmlWriter xml, ImportedPath shape, Flip flip)
    {
        var data = new StringBuilder();
        foreach (Contour contour in shape.Contours)
        {
            // Each contour opens its own subpath. Only the first M has no leading space.
            data.Append(data.Length == 0 ? "M" : " M")
                .Append(Number(flip.X(contour.Start.X))).Append(' ').Append(Number(flip.Y(contour.Start.Y)));

            foreach (Seg seg in contour.Segments)
            {
                if (seg is ArcSeg a)
                {
                    AppendArc(data, a, flip);
                }
                else
                {
                    data.Append(" L")
                        .Append(Number(flip.X(seg.To.X))).Append(' ').Append(Number(flip.Y(seg.To.Y)));
                }
            }

            // Z closes the subpath back to the contour's start point.
            if (contour.Closed)
            {
                data.Append(" Z");
            }
        }

        xml.WriteStartElement("path");
        xml.WriteAttributeString("d", data.ToString());
        xml.WriteAttributeString("fill", "none");
        xml.WriteAttributeString("stroke", shape.Color);
        // The stroke width is fixed at 0.1 user units, which is 0.1 mm, whatever the layer or
        // entity.
        xml.WriteAttributeString("stroke-width", Number(0.1));
        xml.WriteEndElement();
    }

    /// <summary>
    /// Writes an arc as an SVG arc command. The sweep flag is inverted relative to the file's
    /// direction because the y flip reverses the arc on screen. Degenerate arcs become lines.
    /// </summary>
    private static void AppendArc(StringBuilder d, ArcSeg arc, Flip flip)
    {
        (double rx, double ry, double rotation) = arc.PrincipalAxes();
        var end = new Pt(flip.X(arc.To.X), flip.Y(arc.To.Y));
        // An arc whose minor radius is negligible is written as a straight line. The tolerance is
        // relative to rx, with a floor of 1e-9 absolute. Example: rx 5 and ry 1e-10 gives a limit
        // of 5e-9, so the arc becomes a line.
        if (ry < 1e-9 * Math.Max(1.0, rx))
        {
            d.Append(" L").Append(Number(end.X)).Append(' ').Append(Number(end.Y));
            return;
        }

        // For a circle the rotation has no effect, so 0 is written. Otherwise the angle is
        // negated, because the y flip mirrors it, and converted to degrees. Example: a rotation of
        // π/6 becomes -30.
        double angleDeg = Math.Abs(rx - ry) < 1e-9 * Math.Max(1.0, rx) ? 0.0 : -rotation * 180.0 / Math.PI;
        d.Append(" A")
            .Append(Number(rx)).Append(' ').Append(Number(ry)).Append(' ').Append(Number(angleDeg)).Append(' ')
            .Append(arc.IsLargeArc ? '1' : '0').Append(' ')
            .Append(arc.CounterClockwise ? '0' : '1').Append(' ')
            .Append(Number(end.X)).Append(' ').Append(Number(end.Y));
    }

    /// <summary>
    /// The text is placed at its flipped anchor point. Its rotation is negated to match the
    /// mirrored y axis and turns about that same point, so 90 degrees becomes rotate(-90 x y).
    /// </summary>
    private static void WriteText(XmlWriter xml, ImportedText shape, Flip flip)
    {
        double x = flip.X(shape.X);
        double y = flip.Y(shape.Y);
        xml.WriteStartElement("text");
        xml.WriteAttributeString("x", Number(x));
        xml.WriteAttributeString("y", Number(y));
        xml.WriteAttributeString("font-family", shape.FontFamily);
        xml.WriteAttributeString("font-size", Number(shape.FontSizeMm));
        xml.WriteAttributeString("fill", shape.Color);
        xml.WriteAttributeString("stroke", "none");
        // SVG already defaults to start anchoring, so the attribute is only written for middle or
        // end.
        if (shape.Anchor != TextAnchor.Start)
        {
            xml.WriteAttributeString("text-anchor", shape.Anchor == TextAnchor.Middle ? "middle" : "end");
        }
        if (Math.Abs(shape.RotationDeg) > 1e-6)
        {
            xml.WriteAttributeString("transform",
                $"rotate({Number(-shape.RotationDeg)} {Number(x)} {Number(y)})");
        }

        // A single line is written as plain content. Each further line becomes a tspan moved down
        // by LineSpacingMm, so with a spacing of 5 three lines sit at y, y+5 and y+10. An empty
        // Lines list gives an empty text element.
        if (shape.Lines.Count == 1)
        {
            xml.WriteString(Sanitize(shape.Lines[0]));
        }
        else
        {
            for (int i = 0; i < shape.Lines.Count; i++)
            {
                xml.WriteStartElement("tspan");
                xml.WriteAttributeString("x", Number(x));
                xml.WriteAttributeString("y", Number(y + i * shape.LineSpacingMm));
                xml.WriteString(Sanitize(shape.Lines[i]));
                xml.WriteEndElement();
            }
        }

        xml.WriteEndElement();
    }

    internal static string Number(double value)
    {
        // The value is rounded to four decimals and trailing zeros are dropped: 1.23456 gives
        // "1.2346" and 2.0 gives "2". A tiny negative value such as -0.00001 rounds to negative
        // zero, which would print as "-0", so it is written as "0".
        string s = Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// Removes characters that are invalid in XML content. DXF text occasionally contains stray
    /// control characters that the reader passes through verbatim.
    /// </summary>
    internal static string Sanitize(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                sb.Append(c).Append(value[++i]);
            }
            else if (XmlConvert.IsXmlChar(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}

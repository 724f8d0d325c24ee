using System.Globalization;
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>
/// Collects the drawable entities of a DXF into per-layer shapes in millimetres and writes them
/// as SVG. Block references are expanded; entities on hidden (off or frozen) layers and in paper
/// space are left out.
/// </summary>
internal sealed class DxfDrawingBuilder(DxfFile file, bool layersAsSvgLayers)
{
    /// <summary>Block references nested deeper than this are taken as a cycle and skipped.</summary>
    private const int MaxInsertDepth = 16;
    /// <summary>
    /// Every imported text is written with this family.
    /// </summary>
    private const string FontFamily = "Arial";
    /// <summary>Default MTEXT line spacing: 5/3 of the text height.</summary>
    private const double LineSpacingFactor = 5.0 / 3.0;

    /// <summary>
    /// Layer and block names are matched regardless of case throughout.
    /// </summary>
    private readonly Dictionary<string, ImportedLayer> _layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DxfLayer> _layerTable = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DxfBlock> _blocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _warnings = [];
    /// <summary>
    /// A set, so each missing block is named only once in the warning.
    /// </summary>
    private readonly HashSet<string> _missingBlocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ensures the depth warning is added at most once per build.
    /// </summary>
    private bool _depthWarned;
    /// <summary>
    /// The bounds start inverted, so the first included point sets all four.
    /// </summary>
    private double _minX = double.MaxValue, _minY = double.MaxValue, _maxX = double.MinValue, _maxY = double.MinValue;
    /// <summary>
    /// Counts both paths and texts.
    /// </summary>
    private int _shapeCount;

    /// <summary>
    /// A 2D affine map: x' = A·x + C·y + E, y' = B·x + D·y + F.
    /// </summary>
    private readonly record struct Affine(double A, double B, double C, double D, double E, double F)
    {
        public static Affine Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);
        public static Affine Translate(double x, double y) => new(1, 0, 0, 1, x, y);
        /// <summary>
        /// Positive degrees turn counter-clockwise with y up. At 90°, (1,0) maps to (0,1).
        /// </summary>
        public static Affine Rotate(double degrees)
        {
            double r = degrees * Math.PI / 180.0;
            return new(Math.Cos(r), Math.Sin(r), -Math.Sin(r), Math.Cos(r), 0, 0);
        }

        /// <summary>This map applied after <paramref name="inner"/>.</summary>
        public Affine Then(Affine inner) => new(
            A * inner.A + C * inner.B, B * inner.A + D * inner.B,
            A * inner.C + C * inner.D, B * inner.C + D * inner.D,
            A * inner.E + C * inner.F + E, B * inner.E + D * inner.F + F);

        public Pt Map(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);
        /// <summary>
        /// Leaves out the translation, for axes and radii.
        /// </summary>
        public Pt MapVector(double x, double y) => new(A * x + C * y, B * x + D * y);
        /// <summary>
        /// Negative when the map mirrors. Its square root of the absolute value is the mean linear
        /// scale.
        /// </summary>
        public double Determinant => A * D - B * C;
    }

    public DxfConversionResult Build()
    {
        foreach (DxfLayer layer in file.Layers)
        {
            // With a duplicate name, the later table entry wins, but the layer keeps its first
            // position.
            _layerTable[layer.Name] = layer;
            // Layers are listed in table order, so the SVG keeps the CAD's layer order.
            if (!_layers.ContainsKey(layer.Name))
                _layers[layer.Name] = new ImportedLayer(layer.Name);
        }
        // With duplicate block names, the last one wins.
        foreach (DxfBlock block in file.Blocks)
            _blocks[block.Name] = block;

        (double unitToMm, string unitName) = ResolveUnit(file.Header.DefaultDrawingUnits);
        // Example: in inches, the drawing point (2,1) becomes (50.8, 25.4) mm.
        Affine root = Affine.Scale(unitToMm, unitToMm);
        foreach (DxfEntity entity in file.Entities)
        {
            if (!entity.IsInPaperSpace)
                AddEntity(entity, root, entity.Layer, null, 0);
        }

        // Checked after all entities, so the warning lists every missing name found.
        if (_missingBlocks.Count > 0)
            _warnings.Add("Blocos referenciados que não existem no arquivo foram ignorados: " + string.Join(", ", _missingBlocks) + ".");

        List<ImportedLayer> layers = _layers.Values.Where(l => l.Shapes.Count > 0).ToList();
        if (layers.Count == 0)
        {
            throw new DxfImportException(
                "O arquivo DXF não tem nenhum desenho visível para importar (linhas, arcos, círculos, polilinhas, curvas ou textos).");
        }

        var extents = new Extents(_minX, _minY, _maxX, _maxY);
        string svg = DxfSvgWriter.Write(layers, extents, layersAsSvgLayers, out double widthMm, out double heightMm);
        return new DxfConversionResult(svg, widthMm, heightMm, _shapeCount, layers.Count, unitName, _warnings);
    }

    /// <summary>
    /// depth counts nested block references from 0 at top level. blockColor is the raw colour of
    /// the enclosing reference, or null at top level.
    /// </summary>
    private void AddEntity(DxfEntity entity, Affine transform, string layerName, DxfColor? blockColor, int depth)
    {
        // Layer "0" inside a block takes the layer of the reference that places it.
        if (!string.IsNullOrEmpty(layerName) && !IsLayerVisible(layerName))
            return;
        string color = ResolveColor(entity.Color, layerName, blockColor);

        switch (entity)
        {
            case DxfLine line:
                AddPath(layerName, color, new Contour(
                    transform.Map(line.P1.X, line.P1.Y), [new Seg(transform.Map(line.P2.X, line.P2.Y))], false));
                break;
            case DxfCircle circle:
                AddPath(layerName, color, FullEllipse(Ocs(transform, circle.Normal), circle.Center.X, circle.Center.Y,
                    new Pt(circle.Radius, 0), new Pt(0, circle.Radius)));
                break;
            case DxfArc arc:
                AddPath(layerName, color, ArcContour(Ocs(transform, arc.Normal), arc));
                break;
            case DxfEllipse ellipse:
                AddPath(layerName, color, EllipseContour(Ocs(transform, ellipse.Normal), ellipse));
                break;
            case DxfLwPolyline lw:
                AddPath(layerName, color, BulgeContour(Ocs(transform, lw.Normal),
                    lw.Vertices.Select(v => (v.X, v.Y, v.Bulge)).ToList(), lw.IsClosed));
                break;
            case DxfPolyline polyline:
                // 3D polylines skip the OCS mirror and ignore bulges.
                AddPath(layerName, color, BulgeContour(polyline.Is3DPolyline ? transform : Ocs(transform, polyline.Normal),
                    polyline.Vertices.Select(v => (v.Location.X, v.Location.Y, polyline.Is3DPolyline ? 0 : v.Bulge)).ToList(),
                    polyline.IsClosed));
                break;
            case DxfSpline spline:
                List<Vec3> samples = DxfSplineSampler.Sample(spline);
                // A spline yielding fewer than two samples draws nothing.
                if (samples.Count >= 2)
                {
                    AddPath(layerName, color, new Contour(transform.Map(samples[0].X, samples[0].Y),
                        samples.Skip(1).Select(p => new Seg(transform.Map(p.X, p.Y))).ToList(), spline.IsClosed));
                }
                break;
            case DxfText text:
                AddText(layerName, color, transform, text);
                break;
            case DxfMText mtext:
                AddMText(layerName, color, transform, mtext);
                break;
            case DxfInsert insert:
                // Passes the insert's unresolved colour, so BYBLOCK children of a BYLAYER insert
                // fall back to their own layer.
                AddInsert(insert, transform, layerName, entity.Color, depth);
                break;
        }
    }

    private void AddInsert(DxfInsert insert, Affine transform, string layerName, DxfColor color, int depth)
    {
        // A missing block is recorded for the warning, not thrown.
        if (!_blocks.TryGetValue(insert.Name, out DxfBlock? block))
        {
            _missingBlocks.Add(insert.Name);
            return;
        }
        // Top level is depth 0, so at most 16 levels of references are expanded.
        if (depth >= MaxInsertDepth)
        {
            if (!_depthWarned)
                _warnings.Add("Há blocos aninhados em excesso (ou que se referenciam); parte deles foi ignorada.");
            _depthWarned = true;
            return;
        }

        // The block's base point lands on Location, after the block is scaled and rotated.
        Affine placement = Ocs(transform, insert.Normal)
            .Then(Affine.Translate(insert.Location.X, insert.Location.Y))
            .Then(Affine.Rotate(insert.Rotation))
            .Then(Affine.Scale(insert.XScaleFactor, insert.YScaleFactor))
            .Then(Affine.Translate(-block.BasePoint.X, -block.BasePoint.Y));
        foreach (DxfEntity child in block.Entities)
        {
            string childLayer = child.Layer == "0" ? layerName : child.Layer;
            AddEntity(child, placement, childLayer, color, depth + 1);
        }
    }

    /// <summary>
    /// Entities drawn with a downward normal have their object x axis mirrored (the arbitrary-axis
    /// rule for the -Z normal).
    /// </summary>
    private static Affine Ocs(Affine transform, DxfVector normal) =>
        normal.Z < 0 ? transform.Then(Affine.Scale(-1, 1)) : transform;

    private static Contour ArcContour(Affine t, DxfArc arc)
    {
        double sweep = arc.EndAngle - arc.StartAngle;
        // Brings the sweep into [0,360). Example: start 350 and end 10 give -340, which becomes
        // 20. Equal angles mean a full circle.
        sweep = ((sweep % 360) + 360) % 360;
        if (sweep < 1e-9)
            sweep = 360;
        var u = new Pt(arc.Radius, 0);
        var v = new Pt(0, arc.Radius);
        return EllipticArc(t, arc.Center.X, arc.Center.Y, u, v, arc.StartAngle * Math.PI / 180, sweep * Math.PI / 180);
    }

    private static Contour EllipseContour(Affine t, DxfEllipse ellipse)
    {
        var u = new Pt(ellipse.MajorAxis.X, ellipse.MajorAxis.Y);
        // The minor axis is the major one turned a quarter counter-clockwise, times the ratio.
        var v = new Pt(-ellipse.MajorAxis.Y * ellipse.MinorAxisRatio, ellipse.MajorAxis.X * ellipse.MinorAxisRatio);
        double sweep = ellipse.EndParameter - ellipse.StartParameter;
        // Same normalisation as arcs, but in radians.
        sweep = ((sweep % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
        if (sweep < 1e-9)
            sweep = 2 * Math.PI;
        return EllipticArc(t, ellipse.Center.X, ellipse.Center.Y, u, v, ellipse.StartParameter, sweep);
    }

    private static Contour FullEllipse(Affine t, double cx, double cy, Pt u, Pt v) =>
        EllipticArc(t, cx, cy, u, v, 0, 2 * Math.PI);

    /// <summary>
    /// Counter-clockwise arc over the parameter range [start, start + sweep]. A whole turn is
    /// written as two halves, since one SVG arc cannot end where it starts.
    /// </summary>
    private static Contour EllipticArc(Affine t, double cx, double cy, Pt u, Pt v, double start, double sweep)
    {
        Pt center = t.Map(cx, cy);
        Pt mu = t.MapVector(u.X, u.Y);
        Pt mv = t.MapVector(v.X, v.Y);
        // A mirroring transform turns counter-clockwise into clockwise.
        bool ccw = t.Determinant >= 0;
        Pt At(double p) => new(center.X + Math.Cos(p) * mu.X + Math.Sin(p) * mv.X,
                               center.Y + Math.Cos(p) * mu.Y + Math.Sin(p) * mv.Y);

        // The tolerance keeps a sweep rounded just under a full turn as whole.
        bool whole = sweep >= 2 * Math.PI - 1e-9;
        var segments = new List<Seg>();
        if (whole)
        {
            // Two halves, neither large: first to the opposite point, then back to the start.
            segments.Add(new ArcSeg(At(start + Math.PI), center, mu, mv, false, ccw));
            segments.Add(new ArcSeg(At(start), center, mu, mv, false, ccw));
        }
        else
        {
            // The large-arc flag is set when the sweep exceeds half a turn.
            segments.Add(new ArcSeg(At(start + sweep), center, mu, mv, sweep > Math.PI, ccw));
        }
        return new Contour(At(start), segments, whole);
    }

    /// <summary>
    /// A polyline whose vertices may carry a bulge: tan(θ/4) of the arc to the next vertex,
    /// positive for counter-clockwise.
    /// </summary>
    private static Contour? BulgeContour(Affine t, List<(double X, double Y, double Bulge)> vertices, bool closed)
    {
        // Fewer than two vertices give no contour, which AddPath skips.
        if (vertices.Count < 2)
            return null;
        var segments = new List<Seg>();
        // A closed polyline adds the segment from the last vertex back to the first.
        int count = closed ? vertices.Count : vertices.Count - 1;
        for (int i = 0; i < count; i++)
        {
            var from = vertices[i];
            var to = vertices[(i + 1) % vertices.Count];
            double chord = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
            // A zero bulge or coincident vertices give a straight segment, which avoids dividing
            // by the chord.
            if (Math.Abs(from.Bulge) < 1e-12 || chord < 1e-12)
            {
                segments.Add(new Seg(t.Map(to.X, to.Y)));
                continue;
            }

            // Example: bulge 1 gives θ = 4·atan(1) = π, a semicircle with radius chord/2 and its
            // centre on the midpoint.
            double theta = 4 * Math.Atan(Math.Abs(from.Bulge));
            double radius = chord / (2 * Math.Sin(theta / 2));
            // The centre lies on the chord's perpendicular bisector, to the left of the chord for
            // a counter-clockwise arc of less than half a turn.
            double mx = (from.X + to.X) / 2, my = (from.Y + to.Y) / 2;
            // This is the unit normal to the left of the chord.
            double nx = -(to.Y - from.Y) / chord, ny = (to.X - from.X) / chord;
            // The sign of the bulge picks the side of the chord for the centre.
            double offset = radius * Math.Cos(theta / 2) * Math.Sign(from.Bulge);
            double cx = mx + nx * offset, cy = my + ny * offset;
            bool ccw = from.Bulge > 0;
            if (t.Determinant < 0)
                ccw = !ccw;
            // Large when θ > π, that is when |bulge| > 1.
            segments.Add(new ArcSeg(t.Map(to.X, to.Y), t.Map(cx, cy), t.MapVector(radius, 0), t.MapVector(0, radius),
                theta > Math.PI, ccw));
        }
        return new Contour(t.Map(vertices[0].X, vertices[0].Y), segments, closed);
    }

    private void AddText(string layerName, string color, Affine t, DxfText text)
    {
        string value = DxfTextCleaner.CleanControlCodes(text.Value);
        if (string.IsNullOrWhiteSpace(value))
            return;
        // Any justification other than left/baseline places the text by its second alignment
        // point.
        bool justified = text.HorizontalTextJustification != DxfHorizontalTextJustification.Left
                         || text.VerticalTextJustification != DxfVerticalTextJustification.Baseline;
        DxfPoint anchor = justified ? text.SecondAlignmentPoint : text.Location;
        // Only the horizontal justification maps to an anchor. Vertical justification changes no
        // offset here.
        TextAnchor textAnchor = text.HorizontalTextJustification switch
        {
            DxfHorizontalTextJustification.Center or DxfHorizontalTextJustification.Middle => TextAnchor.Middle,
            DxfHorizontalTextJustification.Right => TextAnchor.End,
            _ => TextAnchor.Start
        };
        AddTextShape(layerName, color, t, anchor.X, anchor.Y, text.TextHeight, text.Rotation, textAnchor, [value]);
    }

    private void AddMText(string layerName, string color, Affine t, DxfMText mtext)
    {
        IReadOnlyList<string> lines = DxfTextCleaner.MTextLines(mtext.Text);
        if (lines.All(string.IsNullOrWhiteSpace))
            return;
        double height = mtext.InitialTextHeight;
        double spacing = height * LineSpacingFactor;
        // A non-zero x-axis direction takes precedence over RotationAngle.
        double rotation = mtext.XAxisDirection.X != 0 || mtext.XAxisDirection.Y != 0
            ? Math.Atan2(mtext.XAxisDirection.Y, mtext.XAxisDirection.X) * 180 / Math.PI
            : mtext.RotationAngle;
        // Attachment points 1 to 9 are laid out as rows top, middle and bottom, and columns left,
        // centre and right. Example: 5 is row 1, column 1.
        int attachment = (int)mtext.AttachmentPoint;
        TextAnchor anchor = ((attachment - 1) % 3) switch { 1 => TextAnchor.Middle, 2 => TextAnchor.End, _ => TextAnchor.Start };
        // The first baseline sits one text height under a top edge; the block's height is what
        // the other attachment rows move it by.
        double blockHeight = height + (lines.Count - 1) * spacing;
        // Example: height 3 with 3 lines gives spacing 5 and block height 13. Bottom rows drop by
        // 3 − 13 = −10, which raises the baseline by 10.
        double drop = ((attachment - 1) / 3) switch { 0 => height, 1 => height - blockHeight / 2, _ => height - blockHeight };
        double r = rotation * Math.PI / 180;
        // The drop is applied along the text's rotated downward direction. At 0° only y decreases.
        double x = mtext.InsertionPoint.X + Math.Sin(r) * drop;
        double y = mtext.InsertionPoint.Y - Math.Cos(r) * drop;
        AddTextShape(layerName, color, t, x, y, height, rotation, anchor, lines);
    }

    private void AddTextShape(string layerName, string color, Affine t, double x, double y, double height,
        double rotationDeg, TextAnchor anchor, IReadOnlyList<string> lines)
    {
        // Example: the inch root gives determinant 25.4², so the scale is 25.4.
        double scale = Math.Sqrt(Math.Abs(t.Determinant));
        double size = height * scale;
        // Written as !(size > 0) so that NaN is rejected too.
        if (!(size > 0))
            return;
        Pt position = t.Map(x, y);
        // Adds the rotation the transform gives to the x axis.
        double rotation = rotationDeg + Math.Atan2(t.B, t.A) * 180 / Math.PI;
        var shape = new ImportedText(position.X, position.Y, FontFamily, size, color, anchor, rotation, lines,
            size * LineSpacingFactor);
        Layer(layerName).Shapes.Add(shape);
        _shapeCount++;
        Include(position);
        // The bounds cover the first baseline, the first line's top and the last baseline, but not
        // the text width.
        Include(new Pt(position.X, position.Y + size));
        Include(new Pt(position.X, position.Y - (lines.Count - 1) * size * LineSpacingFactor));
    }

    private void AddPath(string layerName, string color, Contour? contour)
    {
        if (contour == null)
            return;
        Layer(layerName).Shapes.Add(new ImportedPath([contour], color));
        _shapeCount++;
        Include(contour.Start);
        Pt previous = contour.Start;
        foreach (Seg seg in contour.Segments)
        {
            // The arc's interior is added before its end point.
            if (seg is ArcSeg arc)
                IncludeArc(previous, arc);
            Include(seg.To);
            previous = seg.To;
        }
    }

    /// <summary>Arcs bulge past their end points, so their extremes enter the bounds too.</summary>
    private void IncludeArc(Pt from, ArcSeg arc)
    {
        double Param(Pt p)
        {
            // Solves p - center = cos(t)·U + sin(t)·V for t.
            double dx = p.X - arc.Center.X, dy = p.Y - arc.Center.Y;
            double det = arc.AxisU.X * arc.AxisV.Y - arc.AxisV.X * arc.AxisU.Y;
            // Degenerate axes give parameter 0 instead of dividing by zero.
            if (Math.Abs(det) < 1e-12)
                return 0;
            // Uses Cramer's rule on the 2×2 system of the two axes.
            double cos = (dx * arc.AxisV.Y - dy * arc.AxisV.X) / det;
            double sin = (arc.AxisU.X * dy - arc.AxisU.Y * dx) / det;
            return Math.Atan2(sin, cos);
        }

        double start = Param(from), end = Param(arc.To);
        // In parameter space the arc always runs counter-clockwise when the axes keep their
        // handedness; a mirrored pair flips it.
        bool increasing = arc.CounterClockwise == (arc.AxisU.X * arc.AxisV.Y - arc.AxisV.X * arc.AxisU.Y >= 0);
        double sweep = increasing ? end - start : start - end;
        sweep = ((sweep % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
        if (sweep < 1e-9)
            sweep = 2 * Math.PI;
        // Sampled at 16 points, so the bounds may fall slightly short of the true arc extremes.
        const int steps = 16;
        for (int i = 1; i < steps; i++)
        {
            double p = start + (increasing ? 1 : -1) * sweep * i / steps;
            Include(new Pt(arc.Center.X + Math.Cos(p) * arc.AxisU.X + Math.Sin(p) * arc.AxisV.X,
                           arc.Center.Y + Math.Cos(p) * arc.AxisU.Y + Math.Sin(p) * arc.AxisV.Y));
        }
    }

    private void Include(Pt p)
    {
        // Non-finite points are skipped so that one bad entity cannot spoil the extents.
        if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
            return;
        _minX = Math.Min(_minX, p.X);
        _minY = Math.Min(_minY, p.Y);
        _maxX = Math.Max(_maxX, p.X);
        _maxY = Math.Max(_maxY, p.Y);
    }

    private ImportedLayer Layer(string name)
    {
        // Empty layer names go to layer "0".
        string key = string.IsNullOrEmpty(name) ? "0" : name;
        if (!_layers.TryGetValue(key, out ImportedLayer? layer))
        {
            layer = new ImportedLayer(key);
            _layers[key] = layer;
        }
        return layer;
    }

    /// <summary>
    /// A layer missing from the table counts as visible.
    /// </summary>
    private bool IsLayerVisible(string layerName) =>
        !_layerTable.TryGetValue(layerName, out DxfLayer? layer) || (layer.IsLayerOn && !layer.IsFrozen);

    private string ResolveColor(DxfColor color, string layerName, DxfColor? blockColor)
    {
        // At top level, BYBLOCK falls back to BYLAYER.
        if (color.IsByBlock)
            color = blockColor ?? DxfColor.ByLayer;
        if (color.IsByLayer)
            color = _layerTable.TryGetValue(layerName, out DxfLayer? layer) ? layer.Color : new DxfColor(7);
        // The absolute value is taken because a negative colour number in a layer's entry marks
        // the layer as off.
        return AciToHex(Math.Abs((int)color.RawValue));
    }

    /// <summary>
    /// AutoCAD colour index to an SVG colour. Index 7 (white on a dark CAD screen) and 255 are drawn
    /// black, so they stay visible on the white page.
    /// </summary>
    internal static string AciToHex(int index)
    {
        (int r, int g, int b) = index switch
        {
            1 => (255, 0, 0),
            2 => (255, 255, 0),
            3 => (0, 255, 0),
            4 => (0, 255, 255),
            5 => (0, 0, 255),
            6 => (255, 0, 255),
            8 => (128, 128, 128),
            9 => (192, 192, 192),
            >= 10 and <= 249 => Hsv((index - 10) / 10 * 15.0, index % 2 == 0 ? 1.0 : 0.5,
                (index % 10 / 2) switch { 0 => 1.0, 1 => 0.8, 2 => 0.6, 3 => 0.5, _ => 0.3 }),
            250 => (51, 51, 51),
            251 => (80, 80, 80),
            252 => (105, 105, 105),
            253 => (130, 130, 130),
            254 => (190, 190, 190),
            _ => (0, 0, 0)
        };
        // Uses the invariant culture with two uppercase hex digits per channel.
        return string.Create(CultureInfo.InvariantCulture, $"#{r:X2}{g:X2}{b:X2}");
    }

    /// <summary>
    /// Example: index 10 gives hue 0, saturation 1 and value 1, which is #FF0000. Index 11 keeps
    /// that hue at saturation 0.5, giving #FF8080.
    /// </summary>
    private static (int, int, int) Hsv(double hue, double saturation, double value)
    {
        double c = value * saturation;
        double h = hue / 60.0;
        double x = c * (1 - Math.Abs(h % 2 - 1));
        (double r, double g, double b) = (int)h switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        // m lifts every channel, so value sets the brightest channel.
        double m = value - c;
        return ((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
    }

    /// <summary>Millimetres per drawing unit and the unit's name. A unitless drawing is read as millimetres.</summary>
    private static (double, string) ResolveUnit(DxfUnits units) => units switch
    {
        DxfUnits.Inches => (25.4, "polegadas"),
        DxfUnits.Feet => (304.8, "pés"),
        DxfUnits.Centimeters => (10, "centímetros"),
        DxfUnits.Meters => (1000, "metros"),
        DxfUnits.Microns => (0.001, "micrômetros"),
        DxfUnits.Decimeters => (100, "decímetros"),
        DxfUnits.Mils => (0.0254, "milésimos de polegada"),
        DxfUnits.Yards => (914.4, "jardas"),
        DxfUnits.Microinches => (0.0000254, "micropolegadas"),
        DxfUnits.Millimeters => (1, "milímetros"),
        _ => (1, "sem unidade (lido como milímetros)")
    };
}

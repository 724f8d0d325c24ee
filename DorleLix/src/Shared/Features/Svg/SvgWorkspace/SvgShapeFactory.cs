using System;
using System.Globalization;
using System.Text;
using Avalonia;
using Svg;
using Svg.Pathing;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Produces fully-configured <see cref="SvgVisualElement"/> instances from drag
/// gestures in the SVG's local space (mm, the space the canvas overlay lives in).
/// The drag corners are converted into the parent element's user space
/// (via the inverse of <c>parentToMm</c>) and written as the shape's own coordinates.
/// </summary>
public static class SvgShapeFactory
{
    /// <summary>
    /// Drags shorter than this along an axis (or in length, for lines) produce no shape.
    /// </summary>
    public const double MinSizeMm = 0.01;

    public const double StrokeWidthMm = 0.1;

    public const int DefaultPolygonSides = 5;

    public const int MinPolygonSides = 3;

    public const int MaxPolygonSides = 100;

    public const string DefaultTextContent = "Texto";
    public const double DefaultFontSizeMm = 10.0;
    public const string DefaultFontFamily = "Arial";

    /// <summary>
    /// Crea un rectángulo para el arrastre entre las esquinas dadas y,
    /// opcionalmente, con las esquinas redondeadas en <paramref name="cornerRadiusMm"/>.
    /// </summary>
    public static SvgRectangle? CreateRectangle(Point startSvgLocalMm, Point endSvgLocalMm, Matrix parentToMm, double cornerRadiusMm = 0)
    {
        if (ComputeDocumentRect(startSvgLocalMm, endSvgLocalMm, parentToMm) is not { } rectMm)
            return null;

        var rect = new SvgRectangle
        {
            X = User(rectMm.X),
            Y = User(rectMm.Y),
            Width = User(rectMm.Width),
            Height = User(rectMm.Height)
        };

        // rectMm already holds parent user units, so the radius is converted before clamping. A 20
        // × 10 rect asked for radius 8 gets 5.
        var cornerUser = ClampRectangleCornerRadius(rectMm.Width, rectMm.Height, cornerRadiusMm * ComputeUserUnitsPerMm(parentToMm));
        if (cornerUser > 0)
        {
            rect.CornerRadiusX = User(cornerUser);
            rect.CornerRadiusY = User(cornerUser);
        }

        ApplyDefaultStyle(rect, parentToMm);
        return rect;
    }

    /// <summary>
    /// El radio de las esquinas de un rectángulo de <paramref name="width"/> ×
    /// <paramref name="height"/>: nunca negativo ni mayor que la mitad del lado más corto.
    /// </summary>
    public static double ClampRectangleCornerRadius(double width, double height, double radius)
        => Math.Clamp(radius, 0, Math.Min(width, height) / 2);

    /// <summary>Crea una elipse para el arrastre entre las esquinas dadas.</summary>
    public static SvgEllipse? CreateEllipse(Point startSvgLocalMm, Point endSvgLocalMm, Matrix parentToMm)
    {
        if (ComputeDocumentRect(startSvgLocalMm, endSvgLocalMm, parentToMm) is not { } rectMm)
            return null;

        var ellipse = new SvgEllipse
        {
            CenterX = User(rectMm.Center.X),
            CenterY = User(rectMm.Center.Y),
            RadiusX = User(rectMm.Width / 2),
            RadiusY = User(rectMm.Height / 2)
        };

        ApplyDefaultStyle(ellipse, parentToMm);
        return ellipse;
    }

    /// <summary>
    /// Polígono regular inscrito en el arrastre: un <see cref="SvgPolygon"/>
    /// cuando <paramref name="cornerRadiusMm"/> no es positivo, y un
    /// <c>&lt;path&gt;</c> con las esquinas redondeadas en caso contrario.
    /// </summary>
    public static SvgVisualElement? CreatePolygon(Point startSvgLocalMm, Point endSvgLocalMm, Matrix parentToMm, int sides, double cornerRadiusMm = 0)
    {
        // These are the same thresholds as ComputeDocumentRect. Vertices are built in mm and
        // transformed one by one instead of through a rect.
        if (Math.Abs(endSvgLocalMm.X - startSvgLocalMm.X) < MinSizeMm
            || Math.Abs(endSvgLocalMm.Y - startSvgLocalMm.Y) < MinSizeMm
            || !parentToMm.TryInvert(out var mmToParent))
        {
            return null;
        }

        var verticesMm = PolygonVerticesMm(startSvgLocalMm, endSvgLocalMm, sides);
        SvgVisualElement polygon = cornerRadiusMm > 0
            ? BuildRoundedPolygonElement(verticesMm, cornerRadiusMm, mmToParent, ComputeUserUnitsPerMm(parentToMm))
            : BuildSharpPolygonElement(verticesMm, mmToParent);
        ApplyDefaultStyle(polygon, parentToMm);
        return polygon;
    }

    private static SvgPolygon BuildSharpPolygonElement(Point[] verticesMm, Matrix mmToParent)
    {
        var points = new SvgPointCollection();
        foreach (var vertexMm in verticesMm)
        {
            var p = mmToParent.Transform(vertexMm);
            points.Add(User(p.X));
            points.Add(User(p.Y));
        }

        return new SvgPolygon { Points = points };
    }

    private static SvgPath BuildRoundedPolygonElement(Point[] verticesMm, double cornerRadiusMm, Matrix mmToParent,
        double userUnitsPerMm)
    {
        var vertices = BuildRoundedPolygonVertices(verticesMm, cornerRadiusMm);
        var n = vertices.Length;
        var data = new StringBuilder();

        Point ToUser(Point pointMm) => mmToParent.Transform(pointMm);
        // Invariant culture keeps '.' as the decimal separator, so SvgPathBuilder.Parse reads the
        // numbers back under any locale. At most six decimals are written.
        string Num(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
        void AppendPoint(Point pointUser)
        {
            data.Append(Num(pointUser.X)).Append(',').Append(Num(pointUser.Y)).Append(' ');
        }

        // The layout is fixed: M, then per corner an L to its incoming tangent and an A (or a
        // second L when sharp), then Z. That makes 2n + 2 segments, and TryReadRoundedPolygon
        // depends on exactly this order.
        data.Append('M');
        AppendPoint(ToUser(vertices[0].TangentOut));

        // Starting at vertex 0's outgoing tangent, corners 1..n−1 come first and k % n puts corner
        // 0 last, ending on the start point.
        for (var k = 1; k <= n; k++)
        {
            var v = vertices[k % n];
            var tIn = ToUser(v.TangentIn);
            var tOut = ToUser(v.TangentOut);

            data.Append('L');
            AppendPoint(tIn);

            if (v.Radius <= 0)
            {
                // A sharp corner still emits two segments, so every corner keeps two.
                data.Append('L');
                AppendPoint(tOut);
                continue;
            }

            var sweepClockwise = RoundedCornerSweepClockwise(ToUser(v.Vertex), tIn, tOut);
            // Only the radius is scaled by userUnitsPerMm; tangent points go through the full
            // matrix.
            var rUser = Num(v.Radius * userUnitsPerMm);

            // Rotation and large-arc are 0. A corner arc turns through 180° minus the corner
            // angle, never more than 180°.
            data.Append('A').Append(rUser).Append(',').Append(rUser)
                .Append(" 0 0 ").Append(sweepClockwise ? '1' : '0').Append(' ');
            AppendPoint(tOut);
        }

        data.Append('Z');
        return new SvgPath { PathData = SvgPathBuilder.Parse(data.ToString()) };
    }

    /// <summary>Vértices (en mm) del polígono regular inscrito en el rectángulo <paramref name="startMm"/>–<paramref name="endMm"/>.</summary>
    public static Point[] PolygonVerticesMm(Point startMm, Point endMm, int sides)
        => PolygonVertices(
            new Point((startMm.X + endMm.X) / 2, (startMm.Y + endMm.Y) / 2),
            Math.Abs(endMm.X - startMm.X) / 2,
            Math.Abs(endMm.Y - startMm.Y) / 2,
            sides);

    /// <summary>Acota el número de lados de un polígono al rango admitido.</summary>
    public static int ClampPolygonSides(int sides) => Math.Clamp(sides, MinPolygonSides, MaxPolygonSides);

    /// <summary>
    /// Geometría de un polígono regular: número de lados, centro y radios.
    /// </summary>
    public readonly record struct PolygonShape(int Sides, Point Center, double RadiusX, double RadiusY);

    /// <summary>
    /// Vértice de un polígono redondeado: el vértice original, las tangentes de entrada y
    /// salida de su arco y el radio real del arco (0 si la esquina no lleva arco).
    /// </summary>
    public readonly record struct RoundedPolygonVertex(Point Vertex, Point TangentIn, Point TangentOut, double Radius);

    /// <summary>
    /// Decide si un <see cref="SvgPolygon"/> es el polígono regular de
    /// <see cref="CreatePolygon"/> y, en tal caso, recupera su geometría.
    /// </summary>
    public static PolygonShape? TryReadPolygon(SvgPolygon polygon)
    {
        var points = polygon.Points;
        // Points come as x,y pairs; an odd count cannot be split into vertices.
        if (points is null || points.Count % 2 != 0)
            return null;

        int sides = points.Count / 2;
        // Counts outside MinPolygonSides..MaxPolygonSides are rejected, matching what
        // PolygonVertices can produce.
        if (sides < MinPolygonSides || sides > MaxPolygonSides)
            return null;

        var vertices = new Point[sides];
        for (int i = 0; i < sides; i++)
            vertices[i] = new Point(points[i * 2].Value, points[i * 2 + 1].Value);

        return TryRecoverShape(vertices);
    }

    /// <summary>
    /// Recupera centro y radios a partir de los vértices; devuelve null si no
    /// forman un polígono regular.
    /// </summary>
    private static PolygonShape? TryRecoverShape(Point[] vertices)
    {
        int sides = vertices.Length;

        double cxUser = 0, cyUser = 0;
        foreach (var v in vertices)
        {
            cxUser += v.X;
            cyUser += v.Y;
        }
        // For a regular polygon the mean of the vertices is the centre, because cosines and sines
        // of n evenly spaced angles sum to zero.
        var centerUser = new Point(cxUser / sides, cyUser / sides);

        // Vertex 0 sits at −90°, straight above the centre in y-down coordinates, so its height
        // difference is RadiusY.
        double ryUser = centerUser.Y - vertices[0].Y;
        // RadiusX comes from the vertex whose cosine has the largest magnitude, to keep the
        // division error small. For a pentagon that is vertex 1 at −18° (cos ≈ 0.951).
        double influenceX = 0, max = 0;
        for (int j = 1; j < sides; j++)
        {
            double c = Math.Cos(VertexAngle(j, sides));
            if (Math.Abs(c) > Math.Abs(max))
            {
                max = c;
                influenceX = (vertices[j].X - centerUser.X) / c;
            }
        }
        if (influenceX <= 0 || ryUser <= 0)
            return null;

        // Vertices must match the regenerated ones in the same order, starting at the top, within
        // 0.1% of the larger radius.
        double tolerance = 0.001 * Math.Max(influenceX, ryUser);
        var expected = PolygonVertices(centerUser, influenceX, ryUser, sides);
        for (int i = 0; i < sides; i++)
        {
            if (Math.Abs(vertices[i].X - expected[i].X) > tolerance || Math.Abs(vertices[i].Y - expected[i].Y) > tolerance)
                return null;
        }

        return new PolygonShape(sides, centerUser, influenceX, ryUser);
    }

    /// <summary>
    /// Puntos SVG del polígono <paramref name="shape"/> con <paramref name="sides"/> lados.
    /// </summary>
    public static SvgPointCollection BuildPolygonPoints(PolygonShape shape, int sides)
    {
        var points = new SvgPointCollection();
        foreach (var v in PolygonVertices(shape.Center, shape.RadiusX, shape.RadiusY, sides))
        {
            points.Add(User(v.X));
            points.Add(User(v.Y));
        }
        return points;
    }

    /// <summary>
    /// <c>&lt;path&gt;</c> del polígono <paramref name="shape"/> con <paramref name="sides"/> lados
    /// y las esquinas redondeadas en <paramref name="cornerRadius"/>.
    /// </summary>
    public static SvgPath BuildRoundedPolygon(PolygonShape shape, int sides, double cornerRadius)
        => BuildRoundedPolygonElement(
            PolygonVertices(shape.Center, shape.RadiusX, shape.RadiusY, sides),
            cornerRadius,
            Matrix.Identity,
            userUnitsPerMm: 1);

    /// <summary>
    /// Calcula para cada vértice sus dos tangentes y el radio real del arco, comprimiendo
    /// los arcos de forma uniforme cuando no caben en alguna arista.
    /// </summary>
    public static RoundedPolygonVertex[] BuildRoundedPolygonVertices(Point[] vertices, double radius)
    {
        var n = vertices.Length;
        var result = new RoundedPolygonVertex[n];
        // Every corner starts sharp, with tangents on the vertex and radius 0. With fewer than 3
        // vertices or a non-positive radius, that is what is returned.
        for (var i = 0; i < n; i++)
            result[i] = new RoundedPolygonVertex(vertices[i], vertices[i], vertices[i], 0);

        if (n < 3 || radius <= 0)
            return result;

        var ux = new double[n];
        var uy = new double[n];
        var vx = new double[n];
        var vy = new double[n];
        var lambda = new double[n];
        var dist = new double[n];
        var side = new double[n];

        for (var i = 0; i < n; i++)
        {
            var prev = vertices[i];
            var next = vertices[(i + 1) % n];
            var dx = next.X - prev.X;
            var dy = next.Y - prev.Y;
            side[i] = Math.Sqrt(dx * dx + dy * dy);
        }

        for (var i = 0; i < n; i++)
        {
            var prev = vertices[(i - 1 + n) % n];
            var curr = vertices[i];
            var next = vertices[(i + 1) % n];
            var lenIn = side[(i - 1 + n) % n];
            var lenOut = side[i];
            // A zero-length edge leaves this corner at dist 0, so its tangent points stay on the
            // vertex and it is drawn sharp.
            if (lenIn < 1e-9 || lenOut < 1e-9)
                continue;

            ux[i] = (prev.X - curr.X) / lenIn;
            uy[i] = (prev.Y - curr.Y) / lenIn;
            vx[i] = (next.X - curr.X) / lenOut;
            vy[i] = (next.Y - curr.Y) / lenOut;

            var cos = ux[i] * vx[i] + uy[i] * vy[i];
            cos = Math.Clamp(cos, -1, 1);
            var denom = 1 + cos;
            // lambda is tan(θ/2) for the angle θ between the two edges, and dist is the tangent
            // length r / tan(θ/2). A square corner gives cos 0, lambda 1 and dist = r. An
            // equilateral triangle gives cos 0.5, lambda ≈ 0.577 and dist ≈ 1.73·r. A
            // straight-through or hairpin corner (cos ≈ ±1) gets lambda and dist 0, so it stays
            // sharp.
            lambda[i] = denom > 1e-9 ? Math.Sqrt((1 - cos) / denom) : 0;
            dist[i] = lambda[i] > 1e-9 ? radius / lambda[i] : 0;
        }

        // Each edge must hold the tangent lengths of both its ends. A square of side 10 with
        // radius 8 needs 16, so compression is 0.625 and every arc ends with radius 5. For a
        // regular polygon, one shared factor keeps all arcs at one radius.
        var compression = 1.0;
        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            var limit = dist[i] + dist[j];
            if (limit > side[i] && limit > 1e-9)
            {
                compression = Math.Min(compression, side[i] / limit);
            }
        }

        if (compression < 1)
        {
            for (var i = 0; i < n; i++)
            {
                dist[i] *= compression;
            }
        }

        for (var i = 0; i < n; i++)
        {
            var vertex = vertices[i];
            var d = dist[i];
            var tangentIn = new Point(
                vertex.X + ux[i] * d,
                vertex.Y + uy[i] * d);
            var tangentOut = new Point(
                vertex.X + vx[i] * d,
                vertex.Y + vy[i] * d);
            // The stored radius is d·lambda, so after compression it is smaller than the one
            // requested.
            result[i] = new RoundedPolygonVertex(vertex, tangentIn, tangentOut, d * lambda[i]);
        }

        return result;
    }

    /// <summary>
    /// Sentido de recorrido (SVG <c>sweep</c>) del arco que une las dos tangentes de un vértice
    /// redondeado.
    /// </summary>
    public static bool RoundedCornerSweepClockwise(Point vertex, Point tangentIn, Point tangentOut)
    {
        // Take vertex (10,0) with tangents (8,0) and (10,2): the cross is −4, so sweep is 1. From
        // centre (8,2) the angle then rises from −90° to 0°, curving round the inside of the
        // corner.
        var cross = (tangentIn.X - vertex.X) * (tangentOut.Y - vertex.Y)
                  - (tangentIn.Y - vertex.Y) * (tangentOut.X - vertex.X);
        return cross < 0;
    }

    /// <summary>
    /// Recupera la geometría y el radio de esquina de un <c>&lt;path&gt;</c> generado por
    /// <see cref="BuildRoundedPolygon"/>; devuelve null si el path no es un polígono regular
    /// redondeado con un único radio.
    /// </summary>
    public static (PolygonShape Shape, double Radius)? TryReadRoundedPolygon(SvgPath path)
    {
        var data = path.PathData;
        // Only the writer's layout is accepted: M, two segments per corner, Z. So Count = 2n + 2,
        // which is 12 for a pentagon.
        if (data is null || data.Count < 4 || (data.Count - 2) % 2 != 0)
            return null;

        if (data[0] is not SvgMoveToSegment moveTo || data[^1] is not SvgClosePathSegment)
            return null;

        var n = (data.Count - 2) / 2;
        if (n < MinPolygonSides || n > MaxPolygonSides)
            return null;

        var tangentOut0 = ToPoint(moveTo.End);
        var tangentIn = new Point[n];
        var tangentOut = new Point[n];
        // A null entry marks a corner drawn without an arc.
        float?[] arcRadiusX = new float?[n];
        var arcRadiusY = new float[n];
        var arcSweep = new bool[n];

        tangentOut[0] = tangentOut0;
        float? radius = null;

        // This mirrors the writer: pair i describes corner i % n. The last pair therefore belongs
        // to corner 0 and overwrites the tangentOut taken from M.
        for (var i = 1; i <= n; i++)
        {
            var corner = i % n;

            // Pair i sits at indices 2i − 1 and 2i.
            if (data[1 + (i - 1) * 2] is not SvgLineSegment lineSeg)
                return null;
            tangentIn[corner] = ToPoint(lineSeg.End);

            var nextSeg = data[2 + (i - 1) * 2];
            if (nextSeg is SvgArcSegment arcSeg)
            {
                tangentOut[corner] = ToPoint(arcSeg.End);
                arcRadiusX[corner] = arcSeg.RadiusX;
                arcRadiusY[corner] = arcSeg.RadiusY;
                arcSweep[corner] = arcSeg.Sweep == SvgArcSweep.Positive;

                // The first arc's radius becomes the shape radius; the other arcs are checked
                // against it below.
                if (radius is null)
                    radius = arcSeg.RadiusX;
                continue;
            }

            if (nextSeg is SvgLineSegment straightLine)
            {
                tangentOut[corner] = ToPoint(straightLine.End);
                continue;
            }

            return null;
        }

        // A path with no arc is not read as a rounded polygon; sharp polygons go through
        // TryReadPolygon.
        if (radius is not float shapeRadius)
            return null;

        var reconstructedVertices = new Point[n];
        for (var i = 0; i < n; i++)
        {
            if (arcRadiusX[i] is not { } arcRadius)
            {
                // A corner drawn with two lines has its tangent points on the vertex itself.
                reconstructedVertices[i] = tangentIn[i];
                continue;
            }

            if (ReconstructVertexFromArc(tangentIn[i], tangentOut[i], arcRadius, arcSweep[i])
                    is not { } reconstructed)
            {
                return null;
            }

            reconstructedVertices[i] = reconstructed;
        }

        if (TryRecoverShape(reconstructedVertices) is not { } recovered)
            return null;

        // Comparisons use 0.1% of the larger radius; radius 50 gives 0.05.
        var tolerance = 0.001 * Math.Max(recovered.RadiusX, recovered.RadiusY);
        for (var i = 0; i < n; i++)
        {
            if (arcRadiusX[i] is not { } replyRadius)
                continue;
            if (Math.Abs(replyRadius - shapeRadius) > tolerance || Math.Abs(arcRadiusY[i] - shapeRadius) > tolerance)
                return null;
        }

        // Rebuilding with the read radius rejects paths whose tangent points differ from what this
        // factory would place. The radius returned is the one the arcs carry, already compressed
        // if the original did not fit.
        var canonical = BuildRoundedPolygonVertices(
            PolygonVertices(recovered.Center, recovered.RadiusX, recovered.RadiusY, n),
            shapeRadius);
        for (var i = 0; i < n; i++)
        {
            if (!ArePointsClose(canonical[i].TangentIn, tangentIn[i], tolerance)
                || !ArePointsClose(canonical[i].TangentOut, tangentOut[i], tolerance))
            {
                return null;
            }
        }

        return (recovered, shapeRadius);
    }

    /// <summary>
    /// Reconstruye el vértice original de una esquina redondeada a partir de las tangentes
    /// <paramref name="tangentIn"/> y <paramref name="tangentOut"/>, el radio del arco y su
    /// sentido de recorrido (<paramref name="sweepPositive"/>).
    /// </summary>
    private static Point? ReconstructVertexFromArc(Point tangentIn, Point tangentOut, double radius, bool sweepPositive)
    {
        var dx = tangentOut.X - tangentIn.X;
        var dy = tangentOut.Y - tangentIn.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        if (d < 1e-9)
            return null;

        var half = d / 2;
        // h is the distance from the chord midpoint to the circle centre. Max(0, …) absorbs
        // rounding when the chord is a hair longer than the diameter.
        var h = Math.Sqrt(Math.Max(0, radius * radius - half * half));
        var midX = (tangentIn.X + tangentOut.X) / 2;
        var midY = (tangentIn.Y + tangentOut.Y) / 2;
        var perpX = -dy / d;
        var perpY = dx / d;

        var center = new Point(midX + perpX * h, midY + perpY * h);
        var other = new Point(midX - perpX * h, midY - perpY * h);

        // Of the two possible centres, the arc's own is the one whose turn from tangentIn to
        // tangentOut matches the sweep flag.
        var chosen = (CrossViaCenter(tangentIn, tangentOut, center) > 0) == sweepPositive
            ? center
            : other;

        // Rotating each radius vector by 90° gives a second point on the tangent line there. The
        // two tangent lines meet at the original vertex.
        var normalIn = new Point(tangentIn.X - (tangentIn.Y - chosen.Y), tangentIn.Y + (tangentIn.X - chosen.X));
        var normalOut = new Point(tangentOut.X - (tangentOut.Y - chosen.Y), tangentOut.Y + (tangentOut.X - chosen.X));

        return IntersectLines(tangentIn, normalIn, tangentOut, normalOut);
    }

    /// <summary>
    /// Producto cruzado de los vectores que van de <paramref name="center"/> a
    /// <paramref name="a"/> y a <paramref name="b"/>.
    /// </summary>
    private static double CrossViaCenter(Point a, Point b, Point center)
        => (a.X - center.X) * (b.Y - center.Y) - (a.Y - center.Y) * (b.X - center.X);

    private static Point? IntersectLines(Point p1, Point p2, Point p3, Point p4)
    {
        var ax = p2.X - p1.X;
        var ay = p2.Y - p1.Y;
        var bx = p4.X - p3.X;
        var by = p4.Y - p3.Y;

        var denom = bx * ay - ax * by;
        // Parallel tangent lines, as at a half-circle corner, have no meeting point.
        if (Math.Abs(denom) < 1e-9)
            return null;

        var t = (bx * (p3.Y - p1.Y) - by * (p3.X - p1.X)) / denom;
        return new Point(p1.X + t * ax, p1.Y + t * ay);
    }

    private static bool ArePointsClose(Point a, Point b, double tolerance = 0.001)
        => Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;

    /// <summary>
    /// Svg path segments report points as System.Drawing.PointF.
    /// </summary>
    private static Point ToPoint(System.Drawing.PointF point) => new(point.X, point.Y);

    /// <summary>
    /// Vértices del polígono regular inscrito en la elipse de centro <paramref name="center"/> y
    /// radios <paramref name="radiusX"/>/<paramref name="radiusY"/>, empezando por arriba.
    /// </summary>
    private static Point[] PolygonVertices(Point center, double radiusX, double radiusY, int sides)
    {
        // Side counts are clamped, so 2 gives a triangle and 500 gives 100 sides.
        var count = ClampPolygonSides(sides);
        var vertices = new Point[count];

        for (var i = 0; i < count; i++)
        {
            var angle = VertexAngle(i, count);
            vertices[i] = new Point(
                center.X + radiusX * Math.Cos(angle),
                center.Y + radiusY * Math.Sin(angle));
        }

        return vertices;
    }

    /// <summary>
    /// Index 0 is at −90°, the top. Angles then grow toward +x and downward, which is clockwise on
    /// screen.
    /// </summary>
    private static double VertexAngle(int index, int sides)
        => -Math.PI / 2 + 2 * Math.PI * index / sides;

    /// <summary>Crea un texto en la posición indicada.</summary>
    public static SvgText? CreateText(Point anchorSvgLocalMm, Matrix parentToMm)
    {
        if (!parentToMm.TryInvert(out var mmToParent))
            return null;

        var anchor = mmToParent.Transform(anchorSvgLocalMm);
        var userUnitsPerMm = ComputeUserUnitsPerMm(parentToMm);

        // Text gets a black fill and no stroke instead of the outline style used for shapes.
        var text = new SvgText
        {
            Text = DefaultTextContent,
            X = new SvgUnitCollection { User(anchor.X) },
            Y = new SvgUnitCollection { User(anchor.Y) },
            FontSize = User(DefaultFontSizeMm * userUnitsPerMm),
            FontFamily = DefaultFontFamily,
            Fill = new SvgColourServer(System.Drawing.Color.Black),
            Stroke = SvgPaintServer.None
        };

        return text;
    }

    /// <summary>Crea una línea recta entre los puntos dados.</summary>
    public static SvgLine? CreateLine(Point startSvgLocalMm, Point endSvgLocalMm, Matrix parentToMm)
    {
        var deltaX = endSvgLocalMm.X - startSvgLocalMm.X;
        var deltaY = endSvgLocalMm.Y - startSvgLocalMm.Y;

        // Lines test their full length, so purely horizontal or vertical lines are allowed.
        if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) < MinSizeMm)
            return null;

        if (!parentToMm.TryInvert(out var mmToParent))
            return null;

        var startInParent = mmToParent.Transform(startSvgLocalMm);
        var endInParent = mmToParent.Transform(endSvgLocalMm);

        var line = new SvgLine
        {
            StartX = User(startInParent.X),
            StartY = User(startInParent.Y),
            EndX = User(endInParent.X),
            EndY = User(endInParent.Y)
        };

        ApplyDefaultStyle(line, parentToMm);
        return line;
    }

    private static Rect? ComputeDocumentRect(Point startMm, Point endMm, Matrix parentToMm)
    {
        // The size check is in mm, before the transform. A drag thinner than MinSizeMm on either
        // axis makes no shape.
        if (Math.Abs(endMm.X - startMm.X) < MinSizeMm || Math.Abs(endMm.Y - startMm.Y) < MinSizeMm)
            return null;

        if (!parentToMm.TryInvert(out var mmToParent))
            return null;

        var a = mmToParent.Transform(startMm);
        var b = mmToParent.Transform(endMm);
        // Min/Max orders the corners so a drag in any direction yields a positive-size rect in
        // parent user units.
        return new Rect(
            new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
    }

    private static void ApplyDefaultStyle(SvgVisualElement element, Matrix parentToMm)
    {
        var userUnitsPerMm = ComputeUserUnitsPerMm(parentToMm);
        element.Fill = SvgPaintServer.None;
        element.Stroke = new SvgColourServer(System.Drawing.Color.Black);
        element.StrokeWidth = User(StrokeWidthMm * userUnitsPerMm);
    }

    private static double ComputeUserUnitsPerMm(Matrix parentToMm)
    {
        // The x basis vector (M11, M12) keeps its length under rotation, so its length is the scale.
        var scale = Math.Sqrt(parentToMm.M11 * parentToMm.M11 + parentToMm.M12 * parentToMm.M12);
        if (scale == 0)
            return 1.0;

        return 1.0 / scale;
    }

    /// <summary>
    /// SvgUnit holds a float, so every value is narrowed to single precision here.
    /// </summary>
    private static SvgUnit User(double value) => new(SvgUnitType.User, (float)value);
}

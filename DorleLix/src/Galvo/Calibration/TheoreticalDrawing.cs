using System;
using System.IO;
using System.Linq;
using Avalonia;
using Svg;
using System.Collections.Generic;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;

namespace DorleLix.Modules.Galvo.Calibration
{
    /// <summary>
    /// O desenho teorico do galvo: cada SVG e so as linhas do arquivo, na mesma geometria do resto do
    /// modulo (o mesmo calculo do editor de nos, com o achatamento das curvas e sem os elementos
    /// invisiveis), em milimetros e centrado na caixa do desenho.
    /// </summary>
    public sealed class TheoreticalDrawing
    {
        /// <summary>
        /// Each curved segment becomes 16 straight pieces, so it adds 16 points, while a straight
        /// segment adds 1.
        /// </summary>
        private const int CurveSteps = 16;
        public const int MaxPoints = 2000000;

        private TheoreticalDrawing(
            string name,
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> polylines,
            double widthMm,
            double heightMm,
            IReadOnlyList<(double X, double Y)> ringCenters)
        {
            Name = name;
            Polylines = polylines;
            WidthMm = widthMm;
            HeightMm = heightMm;
            RingCenters = ringCenters;
        }

        /// <summary>Nome do desenho.</summary>
        public string Name { get; }

        /// <summary>Cada item e uma linha poligonal do desenho, em milimetros.</summary>
        public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Polylines { get; }
        public double WidthMm { get; }
        public double HeightMm { get; }

        /// <summary>
        /// Centros das marcas redondas do desenho (aros pequenos e fechados encontrados nas linhas),
        /// ou das marcas do gabarito quando o desenho o leva.
        /// </summary>
        public IReadOnlyList<(double X, double Y)> RingCenters { get; }

        /// <summary>Carrega o desenho teorico de um arquivo SVG.</summary>
        public static TheoreticalDrawing Load(string svgPath)
        {
            var doc = SvgDocument.Open(svgPath);
            var toMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(doc, svgPath);
            var polylines = new List<IReadOnlyList<(double X, double Y)>>();
            // The count runs across all elements. The check fires as soon as the total passes
            // MaxPoints, before that line is kept.
            var points = 0;
            foreach (var el in doc.Descendants().OfType<SvgElement>())
            {
                if (!SvgPathModelReader.CanRead(el) || IsHidden(el)) continue;
                var model = SvgPathModelReader.Read(el);
                if (model == null) continue;
                // Avalonia matrices apply left to right, so the element's own and ancestor
                // transforms act first and the document-to-millimetre scale acts last.
                var m = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(el) * toMm;
                foreach (var line in Flatten(model, m))
                {
                    points += line.Count;
                    if (points > MaxPoints)
                        throw new InvalidOperationException(
                            $"O desenho {Path.GetFileName(svgPath)} é grande demais para a conferência " +
                            $"(mais de {MaxPoints:N0} pontos).");
                    polylines.Add(line);
                }
            }
            return FromDocumentPolylines(polylines, Path.GetFileName(svgPath));
        }

        /// <summary>
        /// Monta o desenho a partir das linhas no espaco do documento: descarta as de menos de dois
        /// pontos, centra o resto na caixa do desenho com o Y para cima e procura as marcas redondas.
        /// </summary>
        public static TheoreticalDrawing FromDocumentPolylines(IEnumerable<IReadOnlyList<(double X, double Y)>> polylines, string name)
        {
            var lines = polylines.Where(l => l.Count >= 2).ToList();
            if (lines.Count == 0)
                throw new InvalidOperationException("O desenho " + name + " não tem linhas.");

            // The box comes only from the lines kept, and its size becomes WidthMm and HeightMm.
            double minX = lines.Min(l => l.Min(p => p.X));
            double maxX = lines.Max(l => l.Max(p => p.X));
            double minY = lines.Min(l => l.Min(p => p.Y));
            double maxY = lines.Max(l => l.Max(p => p.Y));
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;

            // Y is mirrored about the centre so it grows upward. Example: X from 10 to 110 and Y
            // from 0 to 40 give cx 60 and cy 20, and the point (10, 0) becomes (-50, 20).
            List<IReadOnlyList<(double X, double Y)>> centered = lines
                .Select(l => (IReadOnlyList<(double X, double Y)>)l.Select(p => (p.X - cx, cy - p.Y)).ToArray())
                .ToList();
            // Marks are searched in the centred coordinates, so RingCenters share the frame of
            // Polylines.
            var centers = centered
                .Select(RingCenter)
                .Where(c => c.HasValue)
                .Select(c => c.Value)
                .ToList();
            return new TheoreticalDrawing(name, centered, maxX - minX, maxY - minY, centers);
        }

        /// <summary>
        /// O mesmo desenho com o gabarito de calibracao: as linhas que caem inteiras na regiao das
        /// marcas do arquivo saem, e entram os tracos do gabarito; os centros passam a ser as marcas
        /// do gabarito.
        /// </summary>
        public TheoreticalDrawing WithPattern(CalibrationPattern pattern)
        {
            var lines = Polylines.ToList();
            if (RingCenters.Count > 0)
            {
                // The margin is the median mark spacing, but at least 3mm. Example: marks 5mm
                // apart spanning -20 to 20 give a box from -25 to 25 on each axis.
                double margin = Math.Max(3, NearestSpacing(RingCenters));
                double minX = RingCenters.Min(c => c.X) - margin;
                double maxX = RingCenters.Max(c => c.X) + margin;
                double minY = RingCenters.Min(c => c.Y) - margin;
                double maxY = RingCenters.Max(c => c.Y) + margin;
                // Only lines lying wholly inside the box are dropped; a line that crosses its edge
                // stays.
                lines = lines
                    .Where(line => !line.All(p => p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY))
                    .ToList();
            }
            var polylines = lines.Concat(pattern.BuildStrokes()).ToList();
            // The file's centres are replaced by the pattern's marks, even when the file had none.
            var centers = pattern.Marks().Select(m => (m.Item3, m.Item4)).ToList();
            return new TheoreticalDrawing(Name + " + gabarito " + pattern.Label, polylines, WidthMm, HeightMm, centers)
                { BorderName = Name };
        }

        /// <summary>Nome do desenho de origem, quando este leva o gabarito.</summary>
        public string BorderName { get; private init; }

        /// <summary>O gabarito, com o raio das marcas, cabe dentro da caixa do desenho.</summary>
        public static bool PatternFits(CalibrationPattern pattern, double widthMm, double heightMm)
        {
            // The drawing is centred on its box, so each half-span plus the mark radius must fit
            // in half the box. Example: a span of 80mm with a radius of 1.5mm needs a width of at
            // least 83mm.
            return pattern.SpanXMm / 2 + pattern.MarkRadiusMm <= widthMm / 2
                && pattern.SpanYMm / 2 + pattern.MarkRadiusMm <= heightMm / 2;
        }

        /// <summary>Mediana da distancia de cada centro ao vizinho mais proximo; 0 com menos de dois centros.</summary>
        private static double NearestSpacing(IReadOnlyList<(double X, double Y)> centers)
        {
            if (centers.Count < 2) return 0;
            var nearest = new List<double>(centers.Count);
            for (int i = 0; i < centers.Count; i++)
            {
                double best = double.MaxValue;
                for (int j = 0; j < centers.Count; j++)
                {
                    if (i == j) continue;
                    double dx = centers[i].X - centers[j].X;
                    double dy = centers[i].Y - centers[j].Y;
                    // Squared distances are compared, and the root is taken once per centre.
                    best = Math.Min(best, dx * dx + dy * dy);
                }
                nearest.Add(Math.Sqrt(best));
            }
            nearest.Sort();
            // With an even count this takes the upper of the two middle values.
            return nearest[nearest.Count / 2];
        }

        /// <summary>
        /// Centro de uma linha que e um aro: pelo menos oito pontos, caixa quase quadrada entre 0,3 e
        /// 10mm, fechada e com todos os pontos a ate 12% do raio da circunferencia da caixa. Null se
        /// a linha nao for um aro.
        /// </summary>
        private static (double X, double Y)? RingCenter(IReadOnlyList<(double X, double Y)> line)
        {
            if (line.Count < 8) return null;

            double minX = line.Min(p => p.X), maxX = line.Max(p => p.X);
            double minY = line.Min(p => p.Y), maxY = line.Max(p => p.Y);
            double width = maxX - minX, height = maxY - minY;
            double size = Math.Max(width, height);
            // Example: for a size of 2mm, width and height may differ by up to 0.2mm, the ends may
            // be up to 0.04mm apart (X gap plus Y gap), and each point may lie up to 0.12mm off
            // the 1mm radius.
            if (size < 0.3 || size > 10 || Math.Abs(width - height) > 0.1 * size) return null;

            var first = line[0];
            var last = line[line.Count - 1];
            // Closed subpaths end on their first node after Flatten, so they pass this test; an
            // open arc with a larger gap does not.
            if (Math.Abs(first.X - last.X) + Math.Abs(first.Y - last.Y) > 0.02 * size) return null;

            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2, r = size / 2;
            foreach (var (x, y) in line)
            {
                if (Math.Abs(Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) > 0.12 * r)
                    return null;
            }
            return (cx, cy);
        }

        private static bool IsHidden(SvgElement el)
        {
            // Any ancestor up to the document with display none or visibility hidden hides the
            // element. Elements that are not SvgVisualElement are passed over.
            for (SvgElement e = el; e != null && !(e is SvgDocument); e = e.Parent)
            {
                if (e is not SvgVisualElement v) continue;
                if (string.Equals(v.Display, "none", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(v.Visibility, "hidden", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static IEnumerable<IReadOnlyList<(double X, double Y)>> Flatten(PathModel model, Matrix matrix)
        {
            foreach (var sub in model.Subpaths)
            {
                var nodes = sub.Nodes;
                // A lone node draws nothing and is skipped.
                if (nodes.Count < 2) continue;

                var pts = new List<(double X, double Y)> { ToMm(nodes[0].Position, matrix) };
                // A closed subpath gets one extra segment, from the last node back to node 0,
                // through the modulo below.
                int segments = sub.Closed ? nodes.Count : nodes.Count - 1;
                for (int i = 0; i < segments; i++)
                {
                    var a = nodes[i];
                    var b = nodes[(i + 1) % nodes.Count];
                    // With neither handle the segment is straight, so only its end point is added.
                    if (a.HandleOut == null && b.HandleIn == null)
                    {
                        pts.Add(ToMm(b.Position, matrix));
                        continue;
                    }
                    var p0 = a.Position;
                    // A missing handle falls back to its own anchor, which keeps the segment a
                    // cubic Bezier.
                    var c1 = a.HandleOut ?? a.Position;
                    var c2 = b.HandleIn ?? b.Position;
                    var p3 = b.Position;
                    // s starts at 1 because the segment's start point is already in pts.
                    for (int s = 1; s <= CurveSteps; s++)
                    {
                        double t = s / (double)CurveSteps, u = 1 - t;
                        // The curve is evaluated in document space and transformed afterwards; an
                        // affine matrix maps Bezier points the same either way.
                        double x = u * u * u * p0.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * p3.X;
                        double y = u * u * u * p0.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * p3.Y;
                        pts.Add(ToMm(new Point(x, y), matrix));
                    }
                }
                yield return pts;
            }
        }

        private static (double X, double Y) ToMm(Point p, Matrix m)
        {
            var t = m.Transform(p);
            return (t.X, t.Y);
        }
    }
}

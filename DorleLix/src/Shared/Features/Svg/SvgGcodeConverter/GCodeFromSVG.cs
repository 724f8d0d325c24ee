using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Services.GCode;
using DorleLix.Modules.Shared.Utils;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

/// <summary>
/// Converte o SVG preparado em G-code, camada por camada, com os parâmetros de laser de cada
/// camada: Corte (M3) e Contorno (M4) seguem os caminhos; Preenchimento varre a imagem da camada
/// em linhas (<see cref="RasterConverter"/>). Cada bloco começa pelo cabeçalho
/// ";***** Nome Camada:" e pela linha de parâmetros que os leitores do G-code entendem.
/// </summary>
public class GCodeFromSVG
{
    /// <summary>Parâmetros de uma camada de preenchimento.</summary>
    public class RasterParams
    {
        /// <summary>Velocidade da camada (% ou mm/s); vira F = velocidade × 50 + 50.</summary>
        public int feed;
        /// <summary>Potência em %.</summary>
        public float power;
        public GCodeCommon.RasterMode type;
        public float lineSpacingMm;
        public int threshold;
        public float fillAngleDeg;
        public RasterImageFilterOptions imageFilter;
    }

    /// <summary>Feed of the laser-off moves between outlines.</summary>
    private const int TravelFeed = 5000;
    /// <summary>Longest chord, in mm, a curve is split into.</summary>
    private const double CurveStepMm = 0.25;

    /// <summary>Velocidade da camada em mm/s (Galvo) em vez de % (Cartesiana), no cabeçalho.</summary>
    public bool UseMillimetersPerSecondForLayerSpeed { get; set; }

    /// <summary>Progresso da conversão, de 0 a 100.</summary>
    public event Action<int>? ProgressSVGChanged;

    /// <summary>
    /// Converte o arquivo e devolve o G-code completo, com cabeçalho, frame e rodapé.
    /// Camadas ocultas e sem modo ficam fora.
    /// </summary>
    public async Task<string> convertFromFileAsync(string svgPath, GCodeParser gcodeParser)
    {
        ReportProgress(20);
        var formatter = new SvgFormatter.SvgFormatter(svgPath);
        formatter.OpenFile();
        formatter.ReadAllLayerParameters();
        var documentToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, svgPath);
        var settings = Globals.GCodeSettings;

        var layers = formatter.LayerParameters
            .Where(layer => layer.Mode != GCodeCommon.GcodeMode.None && SvgFormatterHelpers.IsElementVisible(layer.Element))
            .ToList();
        // Fills first, then outlines, then cuts, so parts are cut free only at the end.
        if (settings.OrdenarGeracaoPorTipoOperacao)
            layers = layers.OrderBy(layer => layer.Mode switch
            {
                GCodeCommon.GcodeMode.Preenchimento => 0,
                GCodeCommon.GcodeMode.Contorno => 1,
                _ => 2
            }).ToList();

        SvgLayerRasterizer? rasterizer = null;
        var body = new StringBuilder();
        for (int i = 0; i < layers.Count; i++)
        {
            LayerParameters layer = layers[i];
            string header = LayerHeader(layer, settings);
            if (layer.Mode == GCodeCommon.GcodeMode.Preenchimento)
            {
                rasterizer ??= SvgLayerRasterizer.Load(svgPath);
                body.Append(await FillLayerAsync(svgPath, layer, header, rasterizer).ConfigureAwait(false));
            }
            else
            {
                body.Append(VectorLayer(layer, header, documentToMm, settings));
            }
            ReportProgress(30 + 55 * (i + 1) / layers.Count);
        }

        if (body.Length == 0)
            return string.Empty;
        string gcode = new GCodeHeaderFooter(body.ToString(), gcodeParser).AppendHeaderFooter();
        ReportProgress(95);
        return gcode;
    }

    private void ReportProgress(int progress) => ProgressSVGChanged?.Invoke(progress);

    /// <summary>Potência em % para o S do laser: 1% dá 118, 100% dá 1000.</summary>
    internal static int PowerToS(float powerPercent) =>
        (int)(powerPercent >= 1f ? powerPercent * 8.9f + 110f : powerPercent * 118.9f);

    /// <summary>Velocidade da camada para o F: 10 dá F550.</summary>
    internal static int SpeedToFeed(int speed) => speed * 50 + 50;

    /// <summary>The speed after the module's cut/outline limits.</summary>
    private static int LayerSpeed(LayerParameters layer, SettingsManager.GCodeSettings settings)
    {
        int speed = layer.Velocity ?? 0;
        if (layer.Mode == GCodeCommon.GcodeMode.Corte && settings.LimitarVelocidadeCorte && settings.VelocidadeMaximaCorte is { } maxCut)
            speed = Math.Min(speed, maxCut);
        if (layer.Mode == GCodeCommon.GcodeMode.Contorno && settings.LimitarVelocidadeContorno && settings.VelocidadeMaximaContorno is { } maxOutline)
            speed = Math.Min(speed, maxOutline);
        return speed;
    }

    private string LayerHeader(LayerParameters layer, SettingsManager.GCodeSettings settings)
    {
        bool fill = layer.Mode == GCodeCommon.GcodeMode.Preenchimento;
        string unit = UseMillimetersPerSecondForLayerSpeed ? " mm/s" : "%";
        string name = string.IsNullOrWhiteSpace(layer.Id) ? layer.Name : layer.Id;
        var header = new StringBuilder();
        header.Append($";***** Nome Camada: {name} *****\r\n");
        header.Append(string.Create(CultureInfo.InvariantCulture,
            $";***** Potencia: {layer.Potency ?? 0:0.##}% | Velocidade: {LayerSpeed(layer, settings)}{unit} | Modo: {layer.Mode}"));
        header.Append(GCodeLayerService.FormatAdvancedParameters(
            layer.Passes,
            fill ? layer.FillingLineSpacingMm : null,
            fill ? layer.Threshold : null,
            fill ? layer.FillAngleDeg : null,
            fill && layer.CrossHatchEnabled ? layer.FillAngle2Deg : null));
        if (MachineFeatures.Instance.SupportsUvLaserParameters)
            header.Append(GCodeLayerService.FormatUvLaserParameters(layer.FrequencyKhz, layer.QPulseUs));
        header.Append(" *****\r\n");
        return header.ToString();
    }

    private async Task<string> FillLayerAsync(string svgPath, LayerParameters layer, string header,
        SvgLayerRasterizer rasterizer)
    {
        var angles = new List<float> { layer.FillAngleDeg ?? 0 };
        if (layer.CrossHatchEnabled)
            angles.Add(layer.FillAngle2Deg ?? 0);

        var gcode = new StringBuilder();
        int passes = Math.Max(layer.Passes ?? 1, 1);
        for (int pass = 0; pass < passes; pass++)
        {
            foreach (float angle in angles)
            {
                var parameters = new RasterParams
                {
                    feed = layer.Velocity ?? 0,
                    power = layer.Potency ?? 0,
                    type = layer.FillingType,
                    lineSpacingMm = layer.FillingLineSpacingMm ?? 0,
                    threshold = layer.Threshold ?? 0,
                    fillAngleDeg = angle,
                    imageFilter = layer.ImageFilterOptions
                };
                // The layer header opens the block once; later sweeps carry only their own line.
                string prefix = gcode.Length == 0 ? header : string.Empty;
                var converter = new RasterConverter(parameters);
                StringBuilder sweep = await converter.ConvertSvgToGcodeAsync(svgPath, layer.Id, prefix, rasterizer)
                    .ConfigureAwait(false);
                gcode.Append(sweep);
            }
        }
        return gcode.ToString();
    }

    private static string VectorLayer(LayerParameters layer, string header, Matrix documentToMm,
        SettingsManager.GCodeSettings settings)
    {
        var polylines = new List<List<Point>>();
        CollectPolylines(layer.Element, documentToMm, polylines);
        if (polylines.Count == 0)
            return string.Empty;

        int power = PowerToS(layer.Potency ?? 0);
        int feed = SpeedToFeed(LayerSpeed(layer, settings));
        string vertical = Globals.VerticalAxisLetter.ToString();
        var gcode = new StringBuilder(header);
        // M3 keeps the power constant for cuts; M4 scales it with the speed on outlines.
        gcode.Append(layer.Mode == GCodeCommon.GcodeMode.Corte ? "M3 S0\r\n" : "M4 S0\r\n");
        int passes = Math.Max(layer.Passes ?? 1, 1);
        for (int pass = 0; pass < passes; pass++)
        {
            foreach (List<Point> polyline in polylines)
            {
                gcode.Append("S0\r\n");
                gcode.Append($"G1X{Number(polyline[0].X)}{vertical}{Number(-polyline[0].Y)}F{TravelFeed}\r\n");
                gcode.Append($"S{power}\r\n");
                for (int i = 1; i < polyline.Count; i++)
                {
                    gcode.Append($"G1X{Number(polyline[i].X)}{vertical}{Number(-polyline[i].Y)}");
                    gcode.Append(i == 1 ? $"F{feed}\r\n" : "\r\n");
                }
            }
        }
        gcode.Append("S0\r\nM5 S0\r\n");
        return gcode.ToString();
    }

    /// <summary>
    /// Outlines of the drawable elements under <paramref name="element"/>, in document mm (y down).
    /// Hidden elements and sub-layers (which are layers of their own) are skipped.
    /// </summary>
    private static void CollectPolylines(SvgElement element, Matrix documentToMm, List<List<Point>> polylines)
    {
        foreach (SvgElement child in element.Children)
        {
            if (!SvgFormatterHelpers.IsElementVisible(child))
                continue;
            if (child is SvgGroup)
            {
                if (SvgFormatterHelpers.GetAttributeValue(child, SvgLayerProperties.Attributes.GroupMode) != SvgLayerProperties.LayerGroupMode)
                    CollectPolylines(child, documentToMm, polylines);
                continue;
            }
            if (!SvgPathModelReader.CanRead(child) || SvgPathModelReader.Read(child) is not { } model)
                continue;

            Matrix matrix = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(child) * documentToMm;
            foreach (PathSubpath subpath in model.Subpaths)
            {
                if (subpath.Nodes.Count < 2)
                    continue;
                var points = new List<Point> { matrix.Transform(subpath.Nodes[0].Position) };
                for (int segment = 0; segment < subpath.SegmentCount; segment++)
                {
                    PathNode start = subpath.SegmentStart(segment);
                    PathNode end = subpath.SegmentEnd(segment);
                    if (start.HandleOut == null && end.HandleIn == null)
                    {
                        points.Add(matrix.Transform(end.Position));
                        continue;
                    }
                    AppendCubic(points,
                        matrix.Transform(start.Position),
                        matrix.Transform(start.HandleOut ?? start.Position),
                        matrix.Transform(end.HandleIn ?? end.Position),
                        matrix.Transform(end.Position));
                }
                polylines.Add(points);
            }
        }
    }

    /// <summary>Splits a cubic into chords no longer than about <see cref="CurveStepMm"/>.</summary>
    private static void AppendCubic(List<Point> points, Point p0, Point p1, Point p2, Point p3)
    {
        double length = Distance(p0, p1) + Distance(p1, p2) + Distance(p2, p3);
        int steps = Math.Clamp((int)Math.Ceiling(length / CurveStepMm), 1, 1000);
        for (int i = 1; i <= steps; i++)
        {
            double t = (double)i / steps, u = 1 - t;
            double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
            points.Add(new Point(a * p0.X + b * p1.X + c * p2.X + d * p3.X,
                                 a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y));
        }
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static string Number(double value) => value.ToString("0.000", CultureInfo.InvariantCulture);
}

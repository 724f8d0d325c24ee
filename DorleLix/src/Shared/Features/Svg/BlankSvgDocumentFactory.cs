/*
 * Builds an empty SVG sized to the machine's area in millimetres, with one empty Inkscape layer,
 * writes it to the blank-document folder and returns its path. The viewBox reuses the width and
 * height, so one user unit equals one millimetre.
 */
using System.Globalization;
using System.IO;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Features.Svg;

/// <summary>
/// Gera um .svg em branco com a área da máquina.
/// </summary>
public static class BlankSvgDocumentFactory
{
    public const string DefaultName = "Novo desenho";

    public static string CreateFile(MachineType machineType)
    {
        var (w, h) = SvgCanvasArea.GetAreaMm(machineType);
        // Invariant culture keeps a dot decimal, e.g. 600.5 rather than "600,5", which SVG would
        // reject.
        var ws = w.ToString(CultureInfo.InvariantCulture);
        var hs = h.ToString(CultureInfo.InvariantCulture);

        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" " +
                  "xmlns:inkscape=\"http://www.inkscape.org/namespaces/inkscape\" " +
                  $"width=\"{ws}mm\" height=\"{hs}mm\" viewBox=\"0 0 {ws} {hs}\">" +
                  "<g inkscape:groupmode=\"layer\" inkscape:label=\"Camada 1\" id=\"layer1\"/></svg>";

        var folder = GeneratedSvgSourceFiles.CreateDirectory(GeneratedSvgSourceFiles.BlankDocumentRoot);
        var path = Path.Combine(folder, $"{DefaultName}.svg");
        // An existing file with this fixed name is overwritten on each call.
        File.WriteAllText(path, svg);
        return path;
    }
}

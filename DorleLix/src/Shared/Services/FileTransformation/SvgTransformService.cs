/*
 * Applies the inherited transform to an SVG by adding to the transform attribute of top-level
 * layer groups, or of the root when there are none; path data itself is not edited. Apply
 * validates the paths, loads the XML, checks the root and picks the targets. It then builds one
 * transform string, applies it to every target and saves as UTF-8. The centre properties are not
 * used here.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace DorleLix.Modules.Shared.Services.FileTransformation;

public class SvgTransformService : BaseTransformService
{
    public SvgTransformService() 
    {
        InputFilePath = Path.Combine(Utils.Common.CaminhosDiretorios.Transforms, "input.svg");
        OutputFilePath = Path.Combine(Utils.Common.CaminhosDiretorios.Transforms, "output.svg");
    }

    public override void Apply()
    {
        ValidateFiles();

        var doc = LoadSvg(InputFilePath);
        var svgElement = ValidateDocAsSvg(doc);
        var targets = GetTargetLayers(svgElement);
        string transformString = TransformsToString();

        ApplyTransformToLayers(targets, transformString);

        SaveSvg(doc, OutputFilePath);
    }

    private XmlDocument LoadSvg(string path)
    {
        var doc = new XmlDocument();
        doc.Load(path);
        return doc;
    }

    private void SaveSvg(XmlDocument doc, string path)
    {
        using var writer = new StreamWriter(path, false, Encoding.UTF8);
        doc.Save(writer);
    }

    private XmlElement ValidateDocAsSvg(XmlDocument doc)
    {
        XmlElement svg = doc.DocumentElement!;
        // The root name must be exactly "svg", so a prefixed name such as "svg:svg" is rejected.
        if (svg == null || svg.Name != "svg")
            throw new InvalidOperationException("Invalid SVG file");

        return svg;
    }

    /// <summary>
    /// A group counts as a layer if Inkscape marks it with groupmode "layer" or if its id starts
    /// with "layer".
    /// </summary>
    private bool IsLayerGroup(XmlElement g)
    {
        if (g.HasAttribute("inkscape:groupmode") && g.GetAttribute("inkscape:groupmode") == "layer")
            return true;

        if (g.HasAttribute("id") && g.GetAttribute("id").StartsWith("layer"))
            return true;

        return false;
    }

    /// <summary>
    /// Only direct children of the root are searched, so nested layer groups are never targeted.
    /// </summary>
    private IEnumerable<XmlElement> FindAllLayerGroups(XmlElement svg)
        => svg.ChildNodes.OfType<XmlElement>()
                         .Where(x => x.Name == "g")
                         .Where(IsLayerGroup);

    private List<XmlElement> GetTargetLayers(XmlElement svgElement)
    {
        var layers = FindAllLayerGroups(svgElement).ToList();

        if (!layers.Any())
        {
            Console.WriteLine("Nenhuma layer (<g>) encontrada. Transform será aplicada ao root.");
            return new List<XmlElement> { svgElement };
        }

        return layers;
    }

    /// <summary>
    /// In an SVG transform list the rightmost entry acts first, so content is scaled, then rotated
    /// about the layer's origin and not CenterX/CenterY, then translated. For example, position
    /// (10, 5) and rotation 45 give "translate(10,5) rotate(45)". An identity transform yields an
    /// empty string.
    /// </summary>
    private string TransformsToString()
    {
        var transforms = new List<string>();

        if (PositionX != 0 || PositionY != 0)
            transforms.Add($"translate({F(PositionX)},{F(PositionY)})");

        if (Rotation != 0)
            transforms.Add("rotate(" + F(Rotation) + ")");

        if (ScaleX != 1.0f || ScaleY != 1.0f)
            transforms.Add($"scale({F(ScaleX)},{F(ScaleY)})");

        return string.Join(" ", transforms);
    }

    private void ApplyTransformToLayers(IEnumerable<XmlElement> layers, string transform)
    {
        foreach (var g in layers)
        {
            string existingTransform = g.GetAttribute("transform");
            string layerTransform = transform;

            // The new transform is appended to the right of the existing one, so it acts first in
            // the layer's local coordinates. For example, "translate(5,0)" plus "rotate(90)" gives
            // "translate(5,0) rotate(90)".
            if (!string.IsNullOrWhiteSpace(existingTransform))
                layerTransform = existingTransform + " " + transform;

            g.SetAttribute("transform", layerTransform);
            Console.WriteLine($"Transform aplicado na layer {g.GetAttribute("id")}: {layerTransform}");
        }
    }

    /// <summary>
    /// The input path is checked before the output path, so input problems are reported first.
    /// </summary>
    private void ValidateFiles()
    {
        if (string.IsNullOrEmpty(InputFilePath))
            throw new ArgumentException("Input file path cannot be empty");

        if (!File.Exists(InputFilePath))
            throw new FileNotFoundException("Input file not found", InputFilePath);

        if (string.IsNullOrEmpty(OutputFilePath))
            throw new ArgumentException("Output file path cannot be empty");
    }
}

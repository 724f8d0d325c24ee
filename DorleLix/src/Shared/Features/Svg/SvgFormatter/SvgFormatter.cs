/*
 * Loads an SVG file into an Svg.NET document, cleans up its text, fonts and attributes, makes sure
 * it has Inkscape-style layer groups, and writes it back to the same path. FormatSvg runs the
 * whole pipeline. It opens and normalizes the file, optionally reframes the viewBox to the painted
 * bounds, and guarantees layers. It then reads each layer's laser parameters from custom
 * attributes into LayerParameters, writes them back and saves. On non-cartesian machines it then
 * has Inkscape fit the page to the content and repeats open, write, save and read. SvgDoc and
 * LayerParameters are shared state: writes find a layer's entry by element id, so ids must be
 * unique before the first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgFormatter;

/// <summary>
/// SvgPath is both the input read by OpenFile and the output overwritten by every save. The
/// Inkscape fit step also creates a temporary file in the same directory.
/// </summary>
public class SvgFormatter: ReactiveObject
{
    /// <summary>
    /// Used only by FitCanvasToSelection to run the built Inkscape command.
    /// </summary>
    private readonly InkscapeHandler _inkscapeHandler;

    /// <summary>
    /// Holds one entry per layer element found by the last ReadAllLayerParameters, in document
    /// order. The same list object is cleared and refilled on each read rather than replaced.
    /// </summary>
    [Reactive] public List<LayerParameters> LayerParameters { get; set; } = new();
    public string SvgPath { get; private set; }
    /// <summary>
    /// Replaced by each OpenFile. The constructor's empty document keeps this non-null before the
    /// first open.
    /// </summary>
    public SvgDocument SvgDoc { get; private set; }
    /// <summary>
    /// Starts true. Any parameter write sets it to false, including the writes inside
    /// SyncDocumentToTempFile and SerializeSnapshot. Only a successful SaveFile sets it back to
    /// true.
    /// </summary>
    [Reactive] public bool IsSaved { get; set; }

    // Atributo "role=line" do sodipodi/Inkscape: marca o primeiro tspan de uma linha
    // de texto em área.
    private const string SodipodiRoleAttribute = "http://sodipodi.sourceforge.net/DTD/sodipodi-0.dtd:role";

    /// <summary>
    /// Does not touch the disk. FormatSvg or OpenFile must run before layers or geometry are read.
    /// </summary>
    public SvgFormatter(string svgPath)
    {
        _inkscapeHandler = InkscapeHandler.Singleton;
        SvgPath = svgPath;
        SvgDoc = new SvgDocument();
        IsSaved = true;
    }
    
    /// <summary>
    /// Re-evaluated on every access, so a change to Globals.CurrentMachineType affects later calls
    /// on the same instance.
    /// </summary>
    private static bool IsCartesianMachine => Globals.CurrentMachineType == "Cartesiano";
    
    /// <summary>
    /// With preserveDocumentPosition set, both the visual-bounds normalization and the Inkscape fit
    /// step are skipped, and only the load, layer and save steps run.
    /// </summary>
    public void FormatSvg(bool preserveDocumentPosition = false)
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();

        // Must come first, because it replaces SvgDoc and every later step works on the new tree.
        OpenFile();
        AddInkscapeNamespace();
        // With the root's Nodes emptied, ReconcileNodesWithChildren skips the root when saving.
        // The layer created or moved by EnsureDocumentHasLayers therefore lives only in root
        // Children.
        ClearNodes();
        
        // Máquinas cartesianas trabalham no sistema de coordenadas do documento original,
        // então NÃO normalizamos nem reenquadramos o viewBox.
        var fitWorkAreaAfterLoad = !IsCartesianMachine && !preserveDocumentPosition;
        if (fitWorkAreaAfterLoad)
            NormalizeDocumentToVisualBounds();
        
        // IMPORTANTE: assegura que o documento carregado tem ao menos uma camada.
        EnsureDocumentHasLayers();
        
        // The read fills defaults for any missing layer attributes, and the write puts them all
        // back. After this pair, every layer carries the full attribute set and a display number.
        ReadAllLayerParameters();
        WriteAllLayerParameters();
        FixSpaceHandling();
        SaveFile();
        // Runs only when the first reframing ran. This second pass skips ClearNodes,
        // EnsureDocumentHasLayers and FixSpaceHandling.
        if (fitWorkAreaAfterLoad)
        {
            // Reenquadra o documento pelas extensões geométricas de seus objetos, então reabre o
            // arquivo já normalizado e reaplica os parâmetros das camadas na nova estrutura.
            FitCanvasToSelection();
            // Reopening is needed because FitCanvasToSelection may have replaced the file on disk,
            // which leaves the in-memory tree stale. If Inkscape produced nothing, this simply
            // rereads the file just saved.
            OpenFile(); 
            AddInkscapeNamespace(); 
            // Reuses the entries read before the fit and matches them to the new elements by id,
            // so the layer ids must survive the Inkscape round trip for the values to be
            // reapplied.
            WriteAllLayerParameters(); 
            SaveFile(); 
            // Rebuilds LayerParameters against the reopened tree, so the entries refer to the new
            // elements.
            ReadAllLayerParameters();
        }
        
        stopwatch.Stop();
        DebugLog.WriteLine("SvgFormatter time (ms): " + stopwatch.ElapsedMilliseconds);
    }
    
    /// <summary>
    /// Only SvgGroup elements count as layers here. ReadAllLayerParameters, by contrast, accepts
    /// any element that carries the group-mode attribute.
    /// </summary>
    private void EnsureDocumentHasLayers()
    {
        var layersInDoc = SvgDoc.Descendants()
            .Where(element => element is SvgGroup
                              && SvgFormatterHelpers.GetAttributeValue(element, SvgLayerProperties.Attributes.GroupMode) == SvgLayerProperties.LayerGroupMode)
            .ToList();

        if (layersInDoc.Count > 0)
        {
            // As camadas podem existir sem "id". IDs únicos são necessários pois
            // WriteAllLayerParameters associa os parâmetros às camadas pelo id.
            AssignMissingLayerIds(layersInDoc);
            return;
        }

        // Documento sem camadas: envolve tudo que vive na raiz em um grupo de camada,
        // deixando <defs>, <script> e elementos descritivos de fora.
        var rootContentNodes = new List<SvgElement>();
        foreach (SvgElement child in SvgDoc.Children)
        {
            // Definitions, scripts and descriptive elements stay at the root, so only drawable
            // content moves into the new layer.
            if (child is SvgDefinitionList || child is SvgScript || child is ISvgDescriptiveElement) continue;
            rootContentNodes.Add(child);
        }
        // A document with nothing but defs, scripts or descriptions is left without a layer.
        if (rootContentNodes.Count == 0) return;

        // Picks the first free layerN id. For example, with layer1 and layer2 already taken, the
        // loop stops at 3 and creates layer3.
        int layerIndex = 1;
        while (SvgDoc.GetElementById("layer" + layerIndex) != null)
            layerIndex++;

        var defaultLayer = new SvgGroup { ID = "layer" + layerIndex };
        SvgFormatterHelpers.SetAttributeValue(defaultLayer, SvgLayerProperties.Attributes.GroupMode, SvgLayerProperties.LayerGroupMode);
        // The label is always "Camada 1", whatever index the id received.
        SvgFormatterHelpers.SetAttributeValue(defaultLayer, SvgLayerProperties.Attributes.Label, "Camada 1");

        // Iterates over the separate list because SvgDoc.Children is being changed inside the
        // loop.
        foreach (SvgElement node in rootContentNodes)
        {
            SvgDoc.Children.Remove(node);
            defaultLayer.Children.Add(node);
        }

        // The new layer is appended after any defs, scripts and descriptions that stayed at the
        // root.
        SvgDoc.Children.Add(defaultLayer);
    }

    // Garante que toda camada tenha um id único. Camadas sem id recebem um id de
    // preenchimento (layerN) que não colide com os ids já presentes no documento.
    private void AssignMissingLayerIds(IEnumerable<SvgElement> layers)
    {
        foreach (var layer in layers)
        {
            // Ids that are empty or whitespace are replaced as well, not only missing ones.
            if (!string.IsNullOrWhiteSpace(layer.ID)) continue;

            int layerIndex = 1;
            // The search starts again at layer1 for each layer that has no id.
            while (SvgDoc.GetElementById("layer" + layerIndex) != null)
                layerIndex++;
            layer.ID = "layer" + layerIndex;
        }
    }

    /// <summary>
    /// Removes only the root's content nodes. Root Children are untouched.
    /// </summary>
    private void ClearNodes()
    {
        // Limpa os Nodes da raiz do documento.
        SvgDoc.Nodes.Clear();
    }

    /// <summary>
    /// Adds the prefix only if it is missing, so reopening an Inkscape file does not duplicate it.
    /// </summary>
    private void AddInkscapeNamespace()
    {
        if (!SvgDoc.Namespaces.ContainsKey(SvgLayerProperties.InkscapeKey))
            SvgDoc.Namespaces.Add(SvgLayerProperties.InkscapeKey, SvgLayerProperties.InkscapeNamespace);
    }

    /// <summary>
    /// Returns the factor applied, and 1 whenever nothing changed. It only changes Width and
    /// Height, not the viewBox, so the artwork is rescaled in physical size. It only shrinks and
    /// never enlarges. For example, a 300×100 mm document and a 200×200 mm area give min(0.667, 2)
    /// = 0.667, so the document becomes 200×66.7 mm.
    /// </summary>
    public double ScaleContentToFitArea(double areaWidthMm, double areaHeightMm)
    {
        if (areaWidthMm <= 0 || areaHeightMm <= 0)
            return 1;
        
        // Percentual não tem tamanho absoluto; recusa evita NaN/zero.
        if ((SvgDoc.Width.Type == SvgUnitType.Percentage) || (SvgDoc.Height.Type == SvgUnitType.Percentage))
            return 1;
        
        if (SvgDoc.Width.Value <= 0 || SvgDoc.Height.Value <= 0)
            return 1;
        
        // A zero viewBox would make the size computed below zero and the division by it invalid.
        if (SvgDoc.ViewBox.Width <= 0 || SvgDoc.ViewBox.Height <= 0)
            return 1;

        var unitType = SvgFormatterHelpers.ResolveDocumentUnitType(SvgDoc, SvgPath);
        var userUnitScaleX = SvgFormatterHelpers.ResolveUserUnitScale(
            SvgDoc.Width,
            SvgDoc.ViewBox.Width,
            SvgDoc.ViewBox.Width,
            unitType);
        var userUnitScaleY = SvgFormatterHelpers.ResolveUserUnitScale(
            SvgDoc.Height,
            SvgDoc.ViewBox.Height,
            SvgDoc.ViewBox.Height,
            unitType);
        // Millimetres per user unit. Multiplying by the viewBox size below gives the drawn size in
        // millimetres.
        var scaleXMm = SvgFormatterHelpers.ConvertToMillimeters(userUnitScaleX, unitType);
        var scaleYMm = SvgFormatterHelpers.ConvertToMillimeters(userUnitScaleY, unitType);
        
        if (scaleXMm <= 0 || scaleYMm <= 0)
            return 1;

        var widthMm = SvgDoc.ViewBox.Width * scaleXMm;
        var heightMm = SvgDoc.ViewBox.Height * scaleYMm;
        
        // A document that already fits returns 1, so smaller documents are never scaled up.
        if (widthMm <= areaWidthMm && heightMm <= areaHeightMm)
            return 1;
        
        // Taking the smaller ratio keeps the aspect ratio and makes the limiting side exactly fill
        // the area.
        var scale = Math.Min(areaWidthMm / widthMm, areaHeightMm / heightMm);

        // Keeps each dimension's original unit type and scales only its value.
        SvgDoc.Width = new SvgUnit(SvgDoc.Width.Type, (float)(SvgDoc.Width.Value * scale));
        SvgDoc.Height = new SvgUnit(SvgDoc.Height.Type, (float)(SvgDoc.Height.Value * scale));
        return scale;
    }

    /// <summary>
    /// Resizes the canvas to the area's size in millimetres while keeping the millimetres-per-unit
    /// scale, so the content keeps its size. Unless the position is preserved, the new canvas is
    /// centred on the old one.
    /// </summary>
    public void FitViewBoxToCanvasArea(double areaWidthMm, double areaHeightMm, bool preserveDocumentPosition = false)
    {
        if (areaWidthMm <= 0 || areaHeightMm <= 0)
            return;

        var unitType = SvgFormatterHelpers.ResolveDocumentUnitType(SvgDoc, SvgPath);
        var userUnitScaleX = SvgFormatterHelpers.ResolveUserUnitScale(
            SvgDoc.Width,
            SvgDoc.ViewBox.Width,
            SvgDoc.ViewBox.Width,
            unitType);
        var userUnitScaleY = SvgFormatterHelpers.ResolveUserUnitScale(
            SvgDoc.Height,
            SvgDoc.ViewBox.Height,
            SvgDoc.ViewBox.Height,
            unitType);
        var scaleXMm = SvgFormatterHelpers.ConvertToMillimeters(userUnitScaleX, unitType);
        var scaleYMm = SvgFormatterHelpers.ConvertToMillimeters(userUnitScaleY, unitType);

        if (scaleXMm <= 0 || scaleYMm <= 0)
            return;

        var widthInUserUnits = (float)(areaWidthMm / scaleXMm);
        var heightInUserUnits = (float)(areaHeightMm / scaleYMm);
        // Cartesian machines always keep the existing origin, whatever the caller passed.
        var preservePosition = preserveDocumentPosition || IsCartesianMachine;
        var minX = preservePosition ? SvgDoc.ViewBox.MinX : 0f;
        var minY = preservePosition ? SvgDoc.ViewBox.MinY : 0f;

        // A zero-size viewBox has no centre to keep, so the origin stays at 0,0.
        if (!preservePosition &&
            SvgDoc.ViewBox.Width > 0 &&
            SvgDoc.ViewBox.Height > 0)
        {
            // Moves the origin so the old centre stays in the middle. For example, with viewBox 0
            // 0 100 50 at 1 mm per unit and a 200×100 mm area, the new viewBox is -50 -25 200 100.
            minX = SvgDoc.ViewBox.MinX + (SvgDoc.ViewBox.Width / 2f) - (widthInUserUnits / 2f);
            minY = SvgDoc.ViewBox.MinY + (SvgDoc.ViewBox.Height / 2f) - (heightInUserUnits / 2f);
        }

        SvgDoc.ViewBox = new SvgViewBox(minX, minY, widthInUserUnits, heightInUserUnits);
        // Width and height are written in the resolved document unit, not the original SvgUnit
        // types.
        SvgDoc.Width = new SvgUnit(unitType, widthInUserUnits * userUnitScaleX);
        SvgDoc.Height = new SvgUnit(unitType, heightInUserUnits * userUnitScaleY);
    }

    /// <summary>
    /// Moves the viewBox onto the painted bounding box and resizes Width and Height to match, so
    /// the canvas hugs the artwork.
    /// </summary>
    private void NormalizeDocumentToVisualBounds()
    {
        // Reenquadra o viewBox/largura/altura ao bounding box pintado da arte.
        if (!SvgFormatterHelpers.TryGetVisualBounds(SvgDoc, out var bounds))
            return;

        // Clamps each side to at least 1 user unit. A horizontal line with bounds height 0 would
        // otherwise give a zero-height viewBox.
        var targetWidth = Math.Max(bounds.Width, 1f);
        var targetHeight = Math.Max(bounds.Height, 1f);
        var unitType = SvgFormatterHelpers.ResolveDocumentUnitType(SvgDoc, SvgPath);
        var userUnitScaleX = SvgFormatterHelpers.ResolveUserUnitScale(
            SvgDoc.Width,
            SvgDoc.ViewBox.Width,
            targetWidth,
            unitType);
        var userUnitScaleY = SvgFormatterHelpers.ResolveUserUnitScale(
            SvgDoc.Height,
            SvgDoc.ViewBox.Height,
            targetHeight,
            unitType);

        SvgDoc.ViewBox = new SvgViewBox(bounds.Left, bounds.Top, targetWidth, targetHeight);
        SvgDoc.Width = new SvgUnit(unitType, targetWidth * userUnitScaleX);
        SvgDoc.Height = new SvgUnit(unitType, targetHeight * userUnitScaleY);
    }

    /// <summary>
    /// Runs Inkscape on the saved file. The command opens it, selects everything, fits the page to
    /// the content and exports to a temporary file next to it. That file is then copied over
    /// SvgPath.
    /// </summary>
    private void FitCanvasToSelection()
    {
        // Reenquadra a lona (viewBox + largura/altura) ao bounding box dos objetos do desenho
        // pelo Inkscape, sem alterar o conteúdo.
        string tempReadPath = Path.Combine(Path.GetDirectoryName(SvgPath) ?? string.Empty, "formatado_fitted.svg");

        string command = new InkscapeActionsBuilder()
            .UseShell()
            .OpenFile(SvgPath)
            .SelectAll()
            .DocumentFitToContent()
            .Export(tempReadPath, overwrite: true)
            .Build();

        try
        {
            _inkscapeHandler.ExecuteCommand(command);

            // If Inkscape exported nothing, SvgPath is left as it was.
            if (!File.Exists(tempReadPath))
                return;

            // Overwrites the file, but SvgDoc still holds the pre-fit tree until OpenFile runs
            // again.
            File.Copy(tempReadPath, SvgPath, overwrite: true);
            File.Delete(tempReadPath);
        }
        catch (Exception)
        {
            // Any failure is swallowed after a best-effort cleanup, so callers cannot tell a
            // failed fit from a successful one.
            try { if (File.Exists(tempReadPath)) File.Delete(tempReadPath); } catch { }
        }
    }

    /// <summary>
    /// Returns all non-group descendants in depth-first order. Empty groups contribute nothing, and
    /// the document is not modified.
    /// </summary>
    public static List<SvgElement> UngroupElementsRecursively(SvgGroup group)
    {
        var elements = new List<SvgElement>();
        foreach (var element in group.Children)
        {
            if (element is SvgGroup subGroup)
            {
                elements.AddRange(UngroupElementsRecursively(subGroup));
            }
            else
            {
                elements.Add(element);
            }
        }
        return elements;
    }

    /// <summary>
    /// Collects every descendant carrying the group-mode attribute, nested layers included. Each
    /// value falls back to what the new entry already holds, and null numbers fall back to 0.
    /// </summary>
    public void ReadAllLayerParameters()
    {
        LayerParameters.Clear();
        foreach (SvgElement element in SvgDoc.Descendants())
        {
            if (SvgFormatterHelpers.GetAttributeValue(element, SvgLayerProperties.Attributes.GroupMode) != SvgLayerProperties.LayerGroupMode)
                continue;
            
            var layerParam = new LayerParameters(element);
            layerParam.Name = SvgFormatterHelpers.GetAttributeValue(element, SvgLayerProperties.Attributes.Label) ?? string.Empty;
            layerParam.Mode = (GCodeCommon.GcodeMode)SvgFormatterHelpers.GetIntAttributeValue(element, SvgLayerProperties.Attributes.Engrave, (int)layerParam.Mode);
            layerParam.Potency = SvgFormatterHelpers.GetFloatAttributeValue(element, SvgLayerProperties.Attributes.Power, layerParam.Potency ?? 0);
            layerParam.Velocity = SvgFormatterHelpers.GetIntAttributeValue(element, SvgLayerProperties.Attributes.Feed, layerParam.Velocity ?? 0);
            layerParam.FillingType = GCodeCommon.ParseRasterMode(
                SvgFormatterHelpers.GetIntAttributeValue(element, SvgLayerProperties.Attributes.EngraveType, (int)layerParam.FillingType),
                GCodeCommon.RasterMode.PretoEBranco);
            layerParam.FillingResolution = (GCodeCommon.RasterResolution)SvgFormatterHelpers.GetIntAttributeValue(element, SvgLayerProperties.Attributes.Resolution, (int)layerParam.FillingResolution);
            layerParam.FillingLineSpacingMm = SvgFormatterHelpers.GetFloatAttributeValue(element, SvgLayerProperties.Attributes.LineSpacing, layerParam.FillingLineSpacingMm ?? 0);
            layerParam.Threshold = SvgFormatterHelpers.GetIntAttributeValue(element, SvgLayerProperties.Attributes.Threshold, layerParam.Threshold ?? 0);
            layerParam.FillAngleDeg = SvgFormatterHelpers.GetFloatAttributeValue(element, SvgLayerProperties.Attributes.FillAngle, layerParam.FillAngleDeg ?? 0);
            // The comparison is case-sensitive against "True", which matches what bool.ToString
            // writes in WriteLayerParameters. A value of "true" would read as false.
            layerParam.CrossHatchEnabled = SvgFormatterHelpers.GetAttributeValue(element, SvgLayerProperties.Attributes.CrossHatch) == bool.TrueString;
            layerParam.FillAngle2Deg = SvgFormatterHelpers.GetFloatAttributeValue(element, SvgLayerProperties.Attributes.FillAngle2, layerParam.FillAngle2Deg ?? 0);
            ReadImageFilter(element, layerParam);
            layerParam.Passes = SvgFormatterHelpers.GetIntAttributeValue(element, SvgLayerProperties.Attributes.Passes, layerParam.Passes ?? 0);
            layerParam.FrequencyKhz = SvgFormatterHelpers.GetFloatAttributeValue(element, SvgLayerProperties.Attributes.Frequency, layerParam.FrequencyKhz ?? 0);
            layerParam.QPulseUs = SvgFormatterHelpers.GetFloatAttributeValue(element, SvgLayerProperties.Attributes.QPulseUs, layerParam.QPulseUs ?? 0);
            
            // Visibility is not read from the file; every layer comes back visible.
            layerParam.IsVisible = true;
            layerParam.IsLocked = SvgFormatterHelpers.GetAttributeValue(element, SvgLayerProperties.Attributes.Locked) == bool.TrueString;
            // 0 means no number is assigned yet; AssignMissingDisplayNumbers fills it in.
            layerParam.DisplayNumber = SvgFormatterHelpers.GetIntAttributeValue(element, SvgLayerProperties.Attributes.DisplayNumber, 0);
            LayerParameters.Add(layerParam);
        }

        AssignMissingDisplayNumbers();
    }

    /// <summary>
    /// Keeps unique positive numbers and gives the rest the smallest unused values, in list order.
    /// For example, [2, 0, 0] becomes [2, 1, 3].
    /// </summary>
    private void AssignMissingDisplayNumbers()
    {
        var hasAnyInvalid = LayerParameters.Where(l => l.DisplayNumber > 0)
            .GroupBy(l => l.DisplayNumber)
            .Any(g => g.Count() > 1);

        // A single duplicate resets every layer, so [1, 1, 3] is renumbered to [1, 2, 3] rather
        // than patched. Zero or negative values count as unassigned.
        if (hasAnyInvalid)
        {
            foreach (var l in LayerParameters)
                l.DisplayNumber = 0;
        }

        var used = new HashSet<int>(LayerParameters.Where(l => l.DisplayNumber > 0).Select(l => l.DisplayNumber));
        int next = 1;
        foreach (var layer in LayerParameters)
        {
            if (layer.DisplayNumber > 0)
                continue;
            while (used.Contains(next))
                next++;
            layer.DisplayNumber = next;
            used.Add(next);
        }
    }

    /// <summary>
    /// Layer elements with no matching entry are left untouched, and entries with no matching
    /// element are ignored. Two elements sharing an id would both receive the first matching entry.
    /// </summary>
    public void WriteAllLayerParameters()
    {
        IsSaved = false;
        foreach (SvgElement elem in SvgDoc.Descendants())
        {
            if (SvgFormatterHelpers.GetAttributeValue(elem, SvgLayerProperties.Attributes.GroupMode) != SvgLayerProperties.LayerGroupMode)
                continue;            
            var layerParam = LayerParameters.Find(layer => layer.Id == elem.ID);
            if (layerParam != null)
                WriteLayerParameters(elem, layerParam);
        }
    }

    /// <summary>
    /// Missing attributes fall back to fixed values: brightness 0, contrast 0 and detail 8.
    /// </summary>
    private static void ReadImageFilter(SvgElement elem, LayerParameters layerParam)
    {
        layerParam.ImageFilter = LayerImageFilters.FromId(SvgFormatterHelpers.GetAttributeValue(elem, SvgLayerProperties.Attributes.ImageFilter));
        layerParam.ImageBrightness = SvgFormatterHelpers.GetIntAttributeValue(elem, SvgLayerProperties.Attributes.ImageBrightness, 0);
        layerParam.ImageContrast = SvgFormatterHelpers.GetIntAttributeValue(elem, SvgLayerProperties.Attributes.ImageContrast, 0);
        layerParam.ImageDetail = SvgFormatterHelpers.GetIntAttributeValue(elem, SvgLayerProperties.Attributes.ImageDetail, 8);
        layerParam.ImageInvert = SvgFormatterHelpers.GetAttributeValue(elem, SvgLayerProperties.Attributes.ImageInvert) == bool.TrueString;
    }

    private static void WriteImageFilter(SvgElement layer, LayerParameters layerParams)
    {
        var imageAttributes = new[]
        {
            SvgLayerProperties.Attributes.ImageFilter,
            SvgLayerProperties.Attributes.ImageBrightness,
            SvgLayerProperties.Attributes.ImageContrast,
            SvgLayerProperties.Attributes.ImageDetail,
            SvgLayerProperties.Attributes.ImageInvert
        };
        // A default filter removes all five attributes, so layers without a filter carry none of
        // them.
        if (layerParams.IsImageFilterDefault)
        {
            foreach (var attribute in imageAttributes)
                layer.CustomAttributes.Remove(attribute);
            return;
        }
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.ImageFilter, LayerImageFilters.Id(layerParams.ImageFilter));
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.ImageBrightness, layerParams.ImageBrightness.ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.ImageContrast, layerParams.ImageContrast.ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.ImageDetail, layerParams.ImageDetail.ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.ImageInvert, layerParams.ImageInvert.ToString());
    }

    /// <summary>
    /// Overwrites every parameter attribute on the layer. A null number is written as an empty
    /// value, because Nullable ToString returns an empty string when there is no value.
    /// </summary>
    public void WriteLayerParameters(SvgElement layer, LayerParameters layerParams)
    {
        IsSaved = false;
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Label, layerParams.Name);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Engrave, ((int)layerParams.Mode).ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Power, layerParams.Potency.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Feed, layerParams.Velocity.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.EngraveType, ((int)layerParams.FillingType).ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Resolution, ((int)layerParams.FillingResolution).ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.LineSpacing, layerParams.FillingLineSpacingMm.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Threshold, layerParams.Threshold.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.FillAngle, layerParams.FillAngleDeg.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.CrossHatch, layerParams.CrossHatchEnabled.ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.FillAngle2, layerParams.FillAngle2Deg.ToString() ?? string.Empty);
        WriteImageFilter(layer, layerParams);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.DisplayNumber, layerParams.DisplayNumber.ToString());
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Passes, layerParams.Passes.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Frequency, layerParams.FrequencyKhz.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.QPulseUs, layerParams.QPulseUs.ToString() ?? string.Empty);
        SvgFormatterHelpers.SetAttributeValue(layer, SvgLayerProperties.Attributes.Locked, layerParams.IsLocked.ToString());
        SvgFormatterHelpers.ClearElementVisibilityRecursively(layer);
    }

    /// <summary>
    /// Text elements keep their xml:space setting, so preserved whitespace inside text survives the
    /// save.
    /// </summary>
    public void FixSpaceHandling()
    {
        // Força o tratamento padrão de espaços em todos os elementos que não são texto.
        foreach (SvgElement element in SvgDoc.Descendants())
        {
            if (element is not SvgTextBase)
                element.SpaceHandling = XmlSpaceHandling.Default;
        }
    }

    /// <summary>
    /// Replaces SvgDoc with a freshly parsed tree. LayerParameters entries built from the previous
    /// tree keep referring to it until ReadAllLayerParameters runs again.
    /// </summary>
    public void OpenFile()
    {
        using (FileStream fileStream = File.OpenRead(SvgPath))
            SvgDoc = SvgDocument.Open<SvgDocument>(fileStream);
        NormalizeFontFamilyQuotes();
        NormalizeTextWhitespace(SvgDoc.Descendants());
        NormalizeTextAnchorLikeInkscape(SvgDoc.Descendants());
        StripPresentationClassAttributes();
    }

    // Em textos com espaços preservados que têm spans filhos, converte os nós de conteúdo
    // soltos em tspans e descarta os que contêm apenas espaços com quebras de linha.
    internal static void NormalizeTextWhitespace(IEnumerable<SvgElement> elements)
    {
        // Takes a snapshot with ToList because the loop inserts into Nodes and Children.
        foreach (var text in elements.OfType<SvgTextBase>().ToList())
        {
            if (text.SpaceHandling != XmlSpaceHandling.Preserve)
                continue;

            if (text is SvgText)
                text.SpaceHandling = XmlSpaceHandling.Preserve;

            // Only texts that contain span children are rewritten. Plain text content is left as
            // it is.
            if (text.Children.OfType<SvgTextBase>().Any())
            {
                // Counts the element nodes seen so far. That count is the Children index where a
                // new span must go to keep Children in Nodes order. For example, with Nodes [A,
                // "foo", B], "foo" becomes a span at index 1 of both lists, before B.
                var materialSpanCount = 0;
                for (var i = 0; i < text.Nodes.Count; i++)
                {
                    if (text.Nodes[i] is SvgElement)
                    {
                        materialSpanCount++;
                        continue;
                    }

                    if (text.Nodes[i] is not SvgContentNode contentNode)
                        continue;

                    var value = contentNode.Content;
                    // The content node is removed first and then either dropped or replaced by a
                    // span in the same slot.
                    text.Nodes.RemoveAt(i);

                    // Drops empty content and whitespace that contains a line break, such as "\n
                    // ". A plain " " between spans is kept as a span.
                    if (string.IsNullOrEmpty(value) || string.IsNullOrWhiteSpace(value) && value.IndexOfAny(new[] { '\n', '\r' }) >= 0)
                    {
                        // Steps back because the removal moved the next node into index i.
                        i--;
                        continue;
                    }

                    var span = new SvgTextSpan { Text = value };
                    text.Nodes.Insert(i, span);
                    if (materialSpanCount < text.Children.Count)
                        text.Children.Insert(materialSpanCount, span);
                    else
                        text.Children.Add(span);
                    materialSpanCount++;
                }
            }
        }
    }

    // Divide cada texto em parágrafos (tspans com sodipodi:role="line") e aplica a todos os nós
    // de texto do parágrafo a âncora do seu primeiro caractere visível, como o Inkscape faz.
    internal static void NormalizeTextAnchorLikeInkscape(IEnumerable<SvgElement> elements)
    {
        foreach (var text in elements.OfType<SvgText>().ToList())
        {
            // Anchors are handled per paragraph, so different lines of one text can keep different
            // anchors.
            var paragraphs = SplitInkscapeParagraphs(text);
            foreach (var paragraph in paragraphs)
            {
                var firstCharacterAnchor = FirstCharacterAnchor(paragraph, text);
                // Paragraphs without a visible character are left unchanged.
                if (firstCharacterAnchor is not { } anchor)
                    continue;

                // Aplica em cada nó de texto do parágrafo, inclusive nos spans internos.
                foreach (var node in paragraph.OfType<SvgTextBase>()
                             .SelectMany(span => span.Descendants().OfType<SvgTextBase>().Prepend(span)))
                {
                    if (node.TextAnchor != anchor)
                        node.TextAnchor = anchor;
                }

                // Parágrafo único: promove a âncora para o elemento pai quando ele tem conteúdo.
                if (paragraphs.Count == 1 && text.TextAnchor != anchor &&
                    text.Nodes.OfType<SvgContentNode>().Any(content => !string.IsNullOrEmpty(content.Content)))
                {
                    text.TextAnchor = anchor;
                }
            }
        }
    }

    /// <summary>
    /// Nodes before the first role="line" span join that span's paragraph, and text without any
    /// such span forms one paragraph. For example, ["a", line1, line2] gives [["a", line1],
    /// [line2]].
    /// </summary>
    private static List<List<ISvgNode>> SplitInkscapeParagraphs(SvgText text)
    {
        var paragraphs = new List<List<ISvgNode>> { new() };
        var hasCurrentParagraph = false;

        foreach (var node in OrderedTextNodes(text))
        {
            // Only direct nodes of the text are checked for the role attribute.
            if (node is SvgTextSpan span &&
                span.CustomAttributes.TryGetValue(SodipodiRoleAttribute, out var role) && role == "line")
            {
                if (hasCurrentParagraph)
                    paragraphs.Add(new List<ISvgNode>());
                hasCurrentParagraph = true;
            }

            paragraphs[^1].Add(node);
        }

        return paragraphs;
    }

    /// <summary>
    /// Walks the nodes depth-first until the first visible character and returns the anchor of the
    /// innermost text element holding it, or null if there is none.
    /// </summary>
    private static SvgTextAnchor? FirstCharacterAnchor(IEnumerable<ISvgNode> nodes, SvgTextBase owner)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case SvgContentNode content:
                    // Whitespace counts as visible only when an enclosing text element preserves
                    // spaces.
                    if (!string.IsNullOrEmpty(content.Content) && (IsSpacePreserved(owner) || !string.IsNullOrWhiteSpace(content.Content)))
                        return owner.TextAnchor;
                    break;
                // A child without a visible character yields null here, so the search continues
                // with the next node.
                case SvgTextBase child when FirstCharacterAnchor(OrderedTextNodes(child), child) is { } anchor:
                    return anchor;
            }
        }

        return null;
    }

    /// <summary>
    /// Nodes is preferred because it keeps mixed text and elements in document order. Children is
    /// used when Nodes is empty.
    /// </summary>
    private static IEnumerable<ISvgNode> OrderedTextNodes(SvgElement element) =>
        element.Nodes.Count > 0 ? element.Nodes : element.Children;

    /// <summary>
    /// Climbs only through text ancestors, so xml:space set on a group or on the root is not
    /// considered.
    /// </summary>
    private static bool IsSpacePreserved(SvgElement element)
    {
        for (SvgElement? current = element; current is SvgTextBase; current = current.Parent)
        {
            if (current.SpaceHandling == XmlSpaceHandling.Preserve)
                return true;
        }

        return false;
    }

    private void NormalizeFontFamilyQuotes()
    {
        NormalizeFontFamilyQuotes(SvgDoc.Descendants());
    }

    /// <summary>
    /// Only values that contain quotes are rewritten. Each comma-separated name is trimmed of
    /// spaces and quotes and the names are rejoined with ", ", so "'My Font', sans-serif" becomes
    /// "My Font, sans-serif".
    /// </summary>
    internal static void NormalizeFontFamilyQuotes(IEnumerable<SvgElement> elements)
    {
        foreach (var elem in elements)
        {
            var fontFamily = elem.FontFamily;
            if (string.IsNullOrEmpty(fontFamily))
                continue;
            if (!fontFamily.Contains('\'') && !fontFamily.Contains('"'))
                continue;

            elem.FontFamily = string.Join(", ", fontFamily
                .Split(',')
                .Select(name => name.Trim().Trim('\'', '"')));
        }
    }
    
    /// <summary>
    /// Removes the class attribute from every element, so class selectors in a stylesheet no longer
    /// match them.
    /// </summary>
    private void StripPresentationClassAttributes()
    {
        foreach (var elem in SvgDoc.Descendants())
        {
            if (elem.CustomAttributes.ContainsKey("class"))
                elem.CustomAttributes.Remove("class");
        }
    }

    /// <summary>
    /// All exceptions are swallowed, so the false return value is the only sign of a failed write.
    /// </summary>
    public bool SaveFile()
    {
        try
        {
            WriteDocumentToTempPath();
            IsSaved = true;
        }
        catch (Exception)
        {
            IsSaved = false;
        }
        return IsSaved;
    }

    /// <summary>
    /// Grava o documento no caminho do arquivo sem alterar <c>IsSaved</c>.
    /// </summary>
    public void SyncDocumentToTempFile()
    {
        // Writes to SvgPath, the same file SaveFile writes, and ignores failures.
        try
        {
            WriteDocumentToTempPath();
        }
        catch (Exception)
        {
            // sync é best-effort: erros são ignorados.
        }
    }

    /// <summary>Grava o documento atual (com camadas e posições já sincronizadas) em string;
    /// usado para snapshot de undo sem passar por arquivo em disco.</summary>
    public string SerializeSnapshot()
    {
        // Uses the same preparation as a file save, so the returned string matches what SaveFile
        // would write.
        WriteAllLayerParameters();
        ReconcileNodesWithChildren(SvgDoc);
        return GetXml();
    }

    /// <summary>
    /// Does not sync layer attributes or reconcile nodes, so it returns the tree exactly as it is
    /// in memory.
    /// </summary>
    public string GetXml()
    {
        using var memory = new MemoryStream();
        WriteWithoutIndentation(memory);
        // Decoding needs no BOM handling, because the writer emits none.
        return System.Text.Encoding.UTF8.GetString(memory.ToArray());
    }

    /// <summary>
    /// File.Create truncates SvgPath before the document is written.
    /// </summary>
    private void WriteDocumentToTempPath()
    {
        WriteAllLayerParameters();
        ReconcileNodesWithChildren(SvgDoc);
        using FileStream fileStream = File.Create(SvgPath);
        WriteWithoutIndentation(fileStream);
    }

    /// <summary>
    /// Grava sem quebras nem indentação (Formatting.None) e sem o BOM do UTF-8.
    /// </summary>
    private void WriteWithoutIndentation(Stream stream)
    {
        using var xwriter = new System.Xml.XmlTextWriter(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            Formatting = System.Xml.Formatting.None
        };
        SvgDoc.Write(xwriter);
        xwriter.Flush();
    }

    /// <summary>
    /// Svg.NET mantem tanto <c>SvgElement.Children</c> quanto <c>Nodes</c>. Aqui garantimos que cada
    /// <c>Children[i]</c> exista em <c>Nodes</c> (preservando texto/mixed content quando ja esta la)
    /// e que <c>Nodes</c> nao guarde elementos que ja nao estao em <c>Children</c>.
    /// </summary>
    private static void ReconcileNodesWithChildren(SvgElement root)
    {
        void Visit(SvgElement el)
        {
            if (el.Nodes.Count > 0)
            {
                // Uses reference equality, so membership depends on object identity rather than on
                // any equality the element types define.
                var childSet = new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (var child in el.Children)
                    childSet.Add(child);

                var elementsInNodes = new HashSet<object>(ReferenceEqualityComparer.Instance);
                List<SvgElement>? toRemoveFromChildren = null;
                foreach (var node in el.Nodes)
                {
                    // Text and other content nodes are never touched here.
                    if (node is not SvgElement element) continue;
                    if (childSet.Contains(element))
                    {
                        elementsInNodes.Add(element);
                    }
                    else
                    {
                        (toRemoveFromChildren ??= new List<SvgElement>()).Add(element);
                    }
                }

                // Elementos em Nodes que não estão mais em Children são removidos de Nodes.
                if (toRemoveFromChildren != null)
                {
                    foreach (var element in toRemoveFromChildren)
                        el.Nodes.Remove(element);
                }

                // Children that are missing from Nodes are appended at the end, not at their
                // Children position. For example, Children [A, B, C] with Nodes ["x", A, C] gives
                // Nodes ["x", A, C, B].
                foreach (var child in el.Children)
                {
                    if (!elementsInNodes.Contains(child))
                        el.Nodes.Add(child);
                }
            }

            // Recurses into every child, including those whose parent was skipped.
            foreach (var child in el.Children)
                Visit(child);
        }

        Visit(root);
    }
}

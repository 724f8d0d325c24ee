/*
 * Turns a formatted SVG into a tree of workspace layers and objects. Build takes the root's
 * top-level groups marked as layers and numbers every visual element under them per type label. It
 * then wraps each element in an SvgWorkspaceObject, and inner non-layer groups become composites
 * holding their children. Numbering must finish first, since BuildChildren reads a number for
 * every element it visits.
 */
using Avalonia;

using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;

using Svg;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public static class SvgWorkspaceTreeBuilder
{
    public static List<SvgWorkspaceLayer> Build(SvgFormatter.SvgFormatter formatter)
    {
        var layers = new List<SvgWorkspaceLayer>();
        var documentToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        // Only direct children of the root are considered, so a layer group nested inside another
        // group is not treated as a layer here.
        var layerGroups = formatter.SvgDoc.Children.OfType<SvgGroup>().Where(IsLayerGroup).ToList();
        // Numbering covers all layer groups, including ones later skipped for lacking parameters,
        // so their elements may still get attributes written.
        var objectNumbersByElement = ResolveObjectNumbers(layerGroups);

        for (var i = 0; i < layerGroups.Count; i++)
        {
            var group = layerGroups[i];
            // Groups with no parameters matching their ID are dropped. The result keeps document
            // order, and Order comes from DisplayNumber.
            var layerParams = formatter.LayerParameters.Find(l => l.Id == group.ID);
            if (layerParams == null) continue;

            var layer = new SvgWorkspaceLayer(layerParams, group)
            {
                Order = layerParams.DisplayNumber
            };

            BuildChildren(group, layer, parentObject: null, documentToMm, layer.Objects, objectNumbersByElement);
            layers.Add(layer);
        }

        return layers;
    }

    private static void BuildChildren(SvgGroup parentGroup,
                                      SvgWorkspaceLayer layer,
                                      SvgWorkspaceObject? parentObject,
                                      Matrix documentToMm,
                                      IList<SvgWorkspaceObject> target,
                                      IReadOnlyDictionary<SvgElement, int> objectNumbersByElement)
    {
        foreach (var child in parentGroup.Children.OfType<SvgVisualElement>())
        {
            SvgTransformBaseline.EnsureBaseline(child);

            // The lookup matches the exact runtime type, so types absent from the table,
            // subclasses included, are labelled "Objeto".
            var typeLabel = ElementTypeLabels.TryGetValue(child.GetType(), out var label)
                ? label
                : "Objeto";

            // ResolveObjectNumbers walks the same children with the same recursion rule, so this
            // indexer finds every element.
            var obj = new SvgWorkspaceObject(child, typeLabel, objectNumbersByElement[child], layer, documentToMm, parentObject);
            target.Add(obj);

            // A nested layer group still becomes an object, but its children are not expanded.
            if (child is SvgGroup childGroup && !IsLayerGroup(childGroup))
            {
                // Grupo interno é exposto como objeto composto, com seus filhos
                // também expostos como subobjetos recursivamente.
                BuildChildren(childGroup, layer, obj, documentToMm, obj.Children, objectNumbersByElement);
            }
        }
    }

    /// <summary>
    /// Existing positive numbers are kept first-come per label. Duplicates and missing ones, read
    /// as 0, then get the lowest free numbers in document order. For example, three paths marked 2,
    /// 2 and unmarked keep 2, then get 1 and 3.
    /// </summary>
    private static Dictionary<SvgElement, int> ResolveObjectNumbers(List<SvgGroup> layerGroups)
    {
        var usedNumbersByLabel = new Dictionary<string, HashSet<int>>();
        var resolved = new Dictionary<SvgElement, int>();
        var pending = new List<(SvgElement Element, string Label)>();

        void ReserveExisting(SvgGroup parentGroup)
        {
            foreach (var child in parentGroup.Children.OfType<SvgVisualElement>())
            {
                var label = ElementTypeLabels.TryGetValue(child.GetType(), out var l) ? l : "Objeto";
                if (!usedNumbersByLabel.TryGetValue(label, out var used))
                {
                    used = [];
                    usedNumbersByLabel[label] = used;
                }

                var existing = SvgFormatterHelpers.GetIntAttributeValue(child, SvgLayerProperties.Attributes.ObjectNumber, 0);
                if (existing > 0 && used.Add(existing))
                {
                    resolved[child] = existing;
                }
                else
                {
                    pending.Add((child, label));
                }

                if (child is SvgGroup childGroup && !IsLayerGroup(childGroup))
                {
                    ReserveExisting(childGroup);
                }
            }
        }

        foreach (var layerGroup in layerGroups)
        {
            ReserveExisting(layerGroup);
        }

        // This per-label cursor marks where the last search stopped. Every number below it is
        // taken, so each search resumes there instead of at 1.
        var nextByLabel = new Dictionary<string, int>();
        foreach (var (element, label) in pending)
        {
            // The set always exists, because the first pass created one for every label it met.
            var used = usedNumbersByLabel[label];
            var next = nextByLabel.TryGetValue(label, out var n) ? n : 1;
            while (!used.Add(next)) next++;

            nextByLabel[label] = next + 1;

            // Writing the number onto the element lets a later Build over the same document keep
            // it as an existing number.
            SvgFormatterHelpers.SetAttributeValue(element, SvgLayerProperties.Attributes.ObjectNumber, next.ToString());
            resolved[element] = next;
        }

        return resolved;
    }

    private static bool IsLayerGroup(SvgGroup group)
    {
        var mode = SvgFormatterHelpers.GetAttributeValue(group, SvgLayerProperties.Attributes.GroupMode);
        return mode == SvgLayerProperties.LayerGroupMode;
    }

    private static readonly Dictionary<Type, string> ElementTypeLabels = new()
    {
        [typeof(SvgPath)] = "Path",
        [typeof(SvgRectangle)] = "Retângulo",
        [typeof(SvgCircle)] = "Círculo",
        [typeof(SvgEllipse)] = "Elipse",
        [typeof(SvgLine)] = "Linha",
        [typeof(SvgPolyline)] = "Polilinha",
        [typeof(SvgPolygon)] = "Polígono",
        [typeof(SvgGroup)] = "Grupo",
        [typeof(SvgText)] = "Texto",
        [typeof(SvgImage)] = "Imagem",
    };
}

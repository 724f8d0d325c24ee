/*
 * Combines SVG elements with a Boolean operation. Each operand is reduced to its visible leaf
 * shapes, which become SkiaSharp paths in document space and are united into one outline per
 * operand. The outlines are then united, subtracted or intersected, mapped by the caller's matrix
 * and written back as SVG path segments. Too few operands, unreadable leaves, operands without
 * area, a null engine result and an empty outcome all come back as a failed result with a reason.
 * Every SKPath made along the way is disposed in finally blocks; only the segments and the fill
 * rule leave.
 */
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using SkiaSharp;
using Svg;
using Svg.Pathing;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Boolean unions, differences and intersections of selected vector shapes, computed with
/// SkiaSharp path Boolean operations.
/// </summary>
public static class SvgBooleanOperations
{
    /// <summary>Entry point. Operands are enumerated bottom-to-top (document order).</summary>
    public static SvgBooleanResult Compute(IReadOnlyList<SvgElement> operandsBottomToTop, SvgBooleanOperation operation, Matrix documentToTarget)
    {
        // A Boolean needs at least two operands, and Difference and intersection both index
        // paths[0] and beyond.
        if (operandsBottomToTop.Count < 2)
        {
            return SvgBooleanResult.Fail(SvgBooleanFailure.NotEnoughShapes);
        }

        // Declared outside the try so the finally block can dispose whatever was built, even after
        // an early return.
        List<SKPath> operandPaths = new List<SKPath>();
        SKPath finalPath = null;
        try
        {
            foreach (SvgElement operand in operandsBottomToTop)
            {
                // The first operand that fails aborts the whole operation, carrying that operand's
                // failure and detail.
                SKPath path = BuildOperandPath(operand, out SvgBooleanFailure failure, out string detail);
                if (path == null)
                {
                    return SvgBooleanResult.Fail(failure, detail);
                }

                operandPaths.Add(path);
            }

            finalPath = Combine(operandPaths, operation);
            if (finalPath == null)
            {
                return SvgBooleanResult.Fail(SvgBooleanFailure.EngineFailed);
            }
            // Checked before the transform, in document space; see IsEmpty for what counts as
            // empty.
            if (IsEmpty(finalPath))
            {
                return SvgBooleanResult.Fail(SvgBooleanFailure.EmptyResult);
            }

            // Back to the target's SVG user-unit space.
            finalPath.Transform(SkiaPathConverter.ToSkMatrix(documentToTarget));
            // The model is read out before the finally block disposes finalPath.
            PathModel model = SkiaPathConverter.FromSkPath(finalPath);
            if (model.IsEmpty)
            {
                return SvgBooleanResult.Fail(SvgBooleanFailure.EmptyResult);
            }

            return new SvgBooleanResult
            {
                PathData = SvgPathModelWriter.ToSegments(model),
                UseEvenOdd = finalPath.FillType == SKPathFillType.EvenOdd,
            };
        }
        finally
        {
            finalPath?.Dispose();
            foreach (SKPath path in operandPaths)
            {
                path.Dispose();
            }
        }
    }

    private static SKPath Combine(List<SKPath> paths, SvgBooleanOperation operation)
    {
        switch (operation)
        {
            case SvgBooleanOperation.Union:
                return UnionAll(paths);

            // With operands A, B and C in document order, the result is A minus (B united with C).
            case SvgBooleanOperation.Difference:
                // The bottom operand is the body; all others are united into one cutter.
                using (SKPath cutter = UnionAll(paths.Skip(1).ToList()))
                {
                    // Op returns a new path, so disposing the cutter at the end of the using block
                    // does not affect the result.
                    return cutter == null ? null : paths[0].Op(cutter, SKPathOp.Difference);
                }

            // Intersect and any other operation value take this branch.
            default:
            {
                // Pairwise intersection in document order; stops as soon as the result is empty.
                SKPath result = new SKPath(paths[0]);
                for (int index = 1; index < paths.Count; index++)
                {
                    SKPath next = result.Op(paths[index], SKPathOp.Intersect);
                    // The previous result is disposed before the null check, so nothing leaks when
                    // the engine fails.
                    result.Dispose();
                    if (next == null)
                    {
                        return null;
                    }
                    result = next;
                    if (IsEmpty(result))
                    {
                        // Intersecting an empty path with anything stays empty, so the remaining
                        // operands are skipped.
                        break;
                    }
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Balanced pairwise union: operands are united in pairs, round after round, instead of
    /// folding them one by one onto an ever-growing body.
    /// </summary>
    private static SKPath UnionAll(List<SKPath> paths)
    {
        if (paths.Count == 1)
        {
            // A copy is returned so the caller always owns a path it can dispose apart from the
            // inputs.
            return new SKPath(paths[0]);
        }

        // Input paths never enter intermediates, so this method never disposes them.
        List<SKPath> current = new List<SKPath>(paths);
        HashSet<SKPath> intermediates = new HashSet<SKPath>();
        try
        {
            while (current.Count > 1)
            {
                // Each round halves the count, rounding up. Five paths give (0∪1), (2∪3), 4; then
                // ((0∪1)∪(2∪3)), 4; then a single path.
                List<SKPath> next = new List<SKPath>((current.Count + 1) / 2);
                for (int index = 0; index < current.Count; index += 2)
                {
                    if (index + 1 == current.Count)
                    {
                        // An odd path out moves to the next round unchanged.
                        next.Add(current[index]);
                        break;
                    }
                    SKPath union = current[index].Op(current[index + 1], SKPathOp.Union);
                    if (union == null)
                    {
                        // Returning null here still lets the finally block dispose every
                        // intermediate made so far.
                        return null;
                    }
                    intermediates.Add(union);
                    next.Add(union);
                }

                // Intermediates not carried into the next round are now unreferenced.
                HashSet<SKPath> carried = new HashSet<SKPath>(next);
                // ToList takes a snapshot, so removing from the set inside the loop is allowed.
                foreach (SKPath path in intermediates.Where(path => !carried.Contains(path)).ToList())
                {
                    path.Dispose();
                    intermediates.Remove(path);
                }
                current = next;
            }
            // The last union stays in intermediates and is disposed in the finally block, so the
            // caller gets its own copy.
            return new SKPath(current[0]);
        }
        finally
        {
            foreach (SKPath path in intermediates)
            {
                path.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds the union of an operand element's leaf shapes in document space. Each leaf
    /// keeps its own fill rule; the leaves are then united, and the final SVG rule is
    /// derived from the combined result.
    /// </summary>
    private static SKPath BuildOperandPath(SvgElement operand, out SvgBooleanFailure failure, out string detail)
    {
        failure = SvgBooleanFailure.None;
        detail = null;

        List<SvgElement> leaves = new List<SvgElement>();
        CollectLeaves(operand, leaves);

        List<SKPath> outlines = new List<SKPath>();
        try
        {
            foreach (SvgElement leaf in leaves)
            {
                // One unreadable leaf fails the whole operand, with a short type label as detail.
                if (!SvgPathModelReader.CanRead(leaf))
                {
                    failure = SvgBooleanFailure.UnsupportedElement;
                    detail = DescribeUnsupported(leaf);
                    return null;
                }

                PathModel model = SvgPathModelReader.Read(leaf);
                if (model == null || !MayHaveArea(model))
                {
                    continue; // shapes without area are skipped
                }

                // Each leaf's own SVG fill rule sets how its outline counts as inside before the
                // union.
                SKPathFillType fillType = leaf.FillRule == SvgFillRule.EvenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
                SKPath outline = SkiaPathConverter.ToSkPath(model, SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(leaf), fillType);
                SKRect bounds = outline.TightBounds;
                // Empty outlines, or outlines whose tight bounds are at most 1e-9 wide or high,
                // are dropped.
                if (outline.IsEmpty || bounds.Width <= 1e-9 || bounds.Height <= 1e-9)
                {
                    // Degenerate outlines without area are dropped.
                    outline.Dispose();
                    continue;
                }

                outlines.Add(outline);
            }

            // Every leaf was skipped or dropped, so the operand id is reported as the one without
            // area.
            if (outlines.Count == 0)
            {
                failure = SvgBooleanFailure.NoArea;
                detail = operand.ID;
                return null;
            }

            // UnionAll returns a new path, so disposing the outlines in the finally block leaves
            // it intact.
            SKPath combined = UnionAll(outlines);
            if (combined == null)
            {
                failure = SvgBooleanFailure.EngineFailed;
            }
            return combined;
        }
        finally
        {
            foreach (SKPath outline in outlines)
            {
                outline.Dispose();
            }
        }
    }

    /// <summary>
    /// Two nodes with no handles form a straight segment with no area, but a handle on either node
    /// can bend it into a closed region.
    /// </summary>
    private static bool MayHaveArea(PathModel model)
    {
        // Single-node subpaths and straight two-node lines have no area.
        return model.Subpaths.Any(s => s.Nodes.Count >= 3
            || (s.Nodes.Count == 2 && s.Nodes.Any(n => n.HandleIn.HasValue || n.HandleOut.HasValue)));
    }

    private static void CollectLeaves(SvgElement element, List<SvgElement> leaves)
    {
        // A hidden group drops its whole subtree.
        if (SvgFormatter.SvgFormatterHelpers.IsElementHidden(element))
        {
            return; // hidden elements contribute nothing
        }
        if (element is SvgGroup group)
        {
            // Only visual children are followed; any other child of a group is ignored.
            foreach (SvgVisualElement child in group.Children.OfType<SvgVisualElement>())
            {
                CollectLeaves(child, leaves);
            }
        }
        else
        {
            leaves.Add(element);
        }
    }

    private static string DescribeUnsupported(SvgElement element)
    {
        // Text and images get fixed labels; any other type gets its class name without "Svg",
        // lowercased, so SvgCircle becomes "circle".
        return element is SvgText ? "texto" : element is SvgImage ? "imagem" : element.GetType().Name.Replace("Svg", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// A path with fewer than three points cannot enclose area.
    /// </summary>
    private static bool IsEmpty(SKPath path) => path.IsEmpty || path.PointCount < 3;
}

/*
 * Draws the node-editing overlay for one SVG path. SvgNodeEditSession holds the path model, the
 * selected nodes and the matrices that map path-local points to canvas millimetres; Touch bumps
 * its Version and raises Changed. SvgNodeEditLayer reads a session and paints the outline, dashed
 * lines to handles, and node markers shaped by node kind. Widths and sizes are given in screen
 * pixels and divided by Zoom, so they keep a fixed on-screen size. The outline geometry is cached
 * and rebuilt only when the session, the layer's Version property or the local-to-canvas matrix
 * changes.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Sessão de edição de nós de um caminho.
/// </summary>
public sealed class SvgNodeEditSession
{
    /// <summary>
    /// Captured once; LocalToSvgMm combines it with the current element's own and ancestor
    /// transforms on every read, so Rebind changes the result.
    /// </summary>
    private readonly Matrix _documentToMm;

    public SvgNodeEditSession(SvgWorkspaceObject obj, PathModel model, Matrix documentToMm, Vector offset)
    {
        Object = obj;
        Model = model;
        _documentToMm = documentToMm;
        Offset = offset;
    }

    public SvgWorkspaceObject Object { get; private set; }
    public PathModel Model { get; }
    /// <summary>
    /// RenderNodes uses this set to fill selected markers with AccentBrush and to keep their
    /// markers on very large paths.
    /// </summary>
    public HashSet<PathNode> Selected { get; } = new();

    /// <summary>Caminho local → mm do SVG.</summary>
    public Matrix LocalToSvgMm => SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(Object.Element) * _documentToMm;

    /// <summary>Offset da cena em mm.</summary>
    public Vector Offset { get; set; }

    /// <summary>Caminho local → tela (mm), aplicando o offset da cena.</summary>
    public Matrix LocalToCanvas => LocalToSvgMm * Matrix.CreateTranslation(Offset.X, Offset.Y);

    /// <summary>Tela (mm) → caminho local; null quando a matriz local é degenerada.</summary>
    public Matrix? CanvasToLocal
        => LocalToCanvas.TryInvert(out var inverted) ? inverted : null;

    /// <summary>Troca o objeto base.</summary>
    public void Rebind(SvgWorkspaceObject obj) => Object = obj;

    /// <summary>Versão do conteúdo, incrementada a cada <see cref="Touch"/>.</summary>
    public int Version { get; private set; }

    /// <summary>Disparado a cada <see cref="Touch"/>.</summary>
    public event System.Action? Changed;

    /// <summary>
    /// Call after editing Model or Selected. The layer does not subscribe to Changed; its cached
    /// outline is rebuilt only when the layer's own Version property changes, so a listener must
    /// copy the new value there.
    /// </summary>
    public void Touch()
    {
        Version++;
        Changed?.Invoke();
    }
}

/// <summary>
/// Camada de adorno dos nós — outline, nós e alças; só desenha quando há sessão ativa.
/// </summary>
public class SvgNodeEditLayer : Control
{
    /// <summary>
    /// At zoom 2 an 8 px node gets a radius of 8 × 0.5 / 2 = 2 canvas units, which is still 8 px
    /// across on screen.
    /// </summary>
    public const double NodeSizePx = 8;
    public const double HandleSizePx = 6;

    public static readonly StyledProperty<SvgNodeEditSession?> SessionProperty =
        AvaloniaProperty.Register<SvgNodeEditLayer, SvgNodeEditSession?>(nameof(Session));

    /// <summary>
    /// Not read from the session; a new value forces a redraw and invalidates the cached outline.
    /// </summary>
    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<SvgNodeEditLayer, int>(nameof(Version));

    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<SvgNodeEditLayer, double>(nameof(Zoom), 1);

    public static readonly StyledProperty<IBrush> AccentBrushProperty =
        AvaloniaProperty.Register<SvgNodeEditLayer, IBrush>(nameof(AccentBrush), Brushes.DodgerBlue);

    public static readonly StyledProperty<IBrush> NodeFillBrushProperty =
        AvaloniaProperty.Register<SvgNodeEditLayer, IBrush>(nameof(NodeFillBrush), Brushes.White);

    public SvgNodeEditSession? Session
    {
        get => GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    public int Version
    {
        get => GetValue(VersionProperty);
        set => SetValue(VersionProperty, value);
    }

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public IBrush AccentBrush
    {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public IBrush NodeFillBrush
    {
        get => GetValue(NodeFillBrushProperty);
        set => SetValue(NodeFillBrushProperty, value);
    }

    /// <summary>
    /// A change in any of these properties invalidates the visual, so Render runs again.
    /// </summary>
    static SvgNodeEditLayer()
    {
        AffectsRender<SvgNodeEditLayer>(SessionProperty, VersionProperty, ZoomProperty,
            AccentBrushProperty, NodeFillBrushProperty);
    }

    public SvgNodeEditLayer()
    {
        // Default Version is 0, so the first comparison never matches; the null _outline forces a
        // build as well.
        _outlineVersion = -1;
        // The overlay only draws; pointer input goes to the controls beneath it.
        IsHitTestVisible = false;
    }

    // ------------------------------------------------------------------ RENDER

    public override void Render(DrawingContext context)
    {
        var session = Session;
        if (session == null) return;

        // Zero or negative Zoom falls back to 1, so px is never infinite; px is the canvas length
        // of one screen pixel.
        var zoom = Zoom > 0 ? Zoom : 1;
        var px = 1.0 / zoom;
        var toCanvas = session.LocalToCanvas;

        // Drawing order puts node markers on top of handle lines and the outline.
        RenderOutline(context, session, toCanvas, px);
        RenderHandles(context, session, toCanvas, px);
        RenderNodes(context, session, toCanvas, px);
    }

    /// <summary>
    /// Cache key fields; RenderOutline compares all three plus the null check before reusing
    /// _outline.
    /// </summary>
    private Geometry? _outline;
    private SvgNodeEditSession? _outlineSession;
    private int _outlineVersion;
    private Matrix _outlineMatrix;

    private void RenderOutline(DrawingContext context, SvgNodeEditSession session, Matrix toCanvas, double px)
    {
        if (!ReferenceEquals(_outlineSession, session) || _outlineVersion != Version
            || _outline == null || _outlineMatrix != toCanvas)
        {
            _outline = BuildOutline(session.Model, toCanvas);
            _outlineSession = session;
            _outlineVersion = Version;
            _outlineMatrix = toCanvas;
        }

        // The geometry is already in canvas coordinates, so no transform is pushed; the stroke is
        // 1.25 screen pixels at any zoom.
        context.DrawGeometry(null, new Pen(AccentBrush, 1.25 * px), _outline);
    }

    /// <summary>
    /// One unfilled figure per subpath; every point is transformed to canvas coordinates while
    /// building, which is why the matrix is part of the cache key.
    /// </summary>
    private static Geometry BuildOutline(PathModel model, Matrix toCanvas)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            foreach (var subpath in model.Subpaths)
            {
                // Empty subpaths are skipped because BeginFigure needs a first node.
                if (subpath.Nodes.Count == 0) continue;
                ctx.BeginFigure(toCanvas.Transform(subpath.Nodes[0].Position), false);

                for (var i = 0; i < subpath.SegmentCount; i++)
                {
                    var from = subpath.SegmentStart(i);
                    var to = subpath.SegmentEnd(i);
                    // A segment is straight only when both handles are absent; with one handle
                    // present, the missing control point falls back to its own node position and a
                    // cubic is drawn.
                    if (from.HandleOut == null && to.HandleIn == null)
                    {
                        ctx.LineTo(toCanvas.Transform(to.Position));
                    }
                    else
                    {
                        ctx.CubicBezierTo(
                            toCanvas.Transform(from.HandleOut ?? from.Position),
                            toCanvas.Transform(to.HandleIn ?? to.Position),
                            toCanvas.Transform(to.Position));
                    }
                }

                ctx.EndFigure(subpath.Closed);
            }
        }
        return geometry;
    }

    private void RenderHandles(DrawingContext context, SvgNodeEditSession session, Matrix toCanvas, double px)
    {
        // Dashes alternate 3 on, 3 off, and the pen is one screen pixel wide.
        var linePen = new Pen(AccentBrush, px) { DashStyle = new DashStyle(new[] { 3.0, 3.0 }, 0) };
        var handlePen = new Pen(AccentBrush, px);
        var radius = HandleSizePx * px / 2;

        foreach (var (node, side) in PathNodeHitTester.VisibleHandles(session.Model, session.Selected))
        {
            var onCurve = toCanvas.Transform(node.Position);
            // The null-forgiving operator relies on VisibleHandles yielding only sides whose
            // handle exists.
            var handle = toCanvas.Transform(node.Handle(side)!.Value);
            context.DrawLine(linePen, onCurve, handle);
            context.DrawEllipse(NodeFillBrush, handlePen, handle, radius, radius);
        }
    }

    // ------------------------------------------------------------------ NÓS

    /// <summary>Acima deste número de nós, só os selecionados recebem marcador.</summary>
    public const int MaxNodesWithMarkers = 4000;

    /// <summary>
    /// Corners lie at distance 1 from the origin; built once and scaled per node instead of
    /// building geometry for every marker.
    /// </summary>
    private static readonly Geometry UnitDiamond = BuildUnitDiamond();

    private static Geometry BuildUnitDiamond()
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(0, -1), true);
            ctx.LineTo(new Point(1, 0));
            ctx.LineTo(new Point(0, 1));
            ctx.LineTo(new Point(-1, 0));
            ctx.EndFigure(true);
        }
        return geometry;
    }

    private void RenderNodes(DrawingContext context, SvgNodeEditSession session, Matrix toCanvas, double px)
    {
        var pen = new Pen(AccentBrush, px);
        var radius = NodeSizePx * px / 2;

        // Com muitos nós, desenha apenas os selecionados
        var markersAll = session.Model.NodeCount <= MaxNodesWithMarkers;

        foreach (var node in session.Model.AllNodes)
        {
            var selected = session.Selected.Contains(node);
            // Example: a 5000-node path with 3 selected nodes draws 3 markers, while a 4000-node
            // path draws all of them.
            if (!markersAll && !selected) continue;

            var onCurve = toCanvas.Transform(node.Position);
            var fill = selected ? AccentBrush : NodeFillBrush;

            // Smooth nodes are squares, symmetric nodes circles, and every other kind a diamond.
            switch (node.Kind)
            {
                case PathNodeKind.Smooth:
                    context.DrawRectangle(fill, pen,
                        new Rect(onCurve.X - radius, onCurve.Y - radius, radius * 2, radius * 2));
                    break;

                case PathNodeKind.Symmetric:
                    context.DrawEllipse(fill, pen, onCurve, radius, radius);
                    break;

                default:
                {
                    // Losango 25% maior que o raio do nó; a espessura da caneta compensa a escala
                    var size = radius * 1.25;
                    // Scale first, then translate, so the diamond is sized around the origin and
                    // then centred on the node. At zoom 1 the radius is 4 and size is 5, so the
                    // pen width of 0.2 is scaled back to 1 screen pixel.
                    using var _ = context.PushTransform(Matrix.CreateScale(size, size)
                                                        * Matrix.CreateTranslation(onCurve.X, onCurve.Y));
                    context.DrawGeometry(fill, new Pen(AccentBrush, px / size), UnitDiamond);
                    break;
                }
            }
        }
    }
}

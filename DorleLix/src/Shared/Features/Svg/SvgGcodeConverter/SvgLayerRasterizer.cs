using System;
using System.Collections.Generic;
using System.Linq;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using SkiaSharp;
using Svg;
using Svg.Model.Drawables;
using Svg.Skia;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

/// <summary>
/// A layer drawn into a bitmap. The bitmap's top-left pixel corner sits at (OffsetXmm, OffsetYmm)
/// of the document, in millimetres with y growing down.
/// </summary>
public sealed class RasterizedLayer(SKBitmap bitmap, float offsetXmm, float offsetYmm, float pixelsPerMmX, float pixelsPerMmY)
    : IDisposable
{
    public SKBitmap Bitmap { get; } = bitmap;
    public float OffsetXmm { get; } = offsetXmm;
    public float OffsetYmm { get; } = offsetYmm;
    public float PixelsPerMmX { get; } = pixelsPerMmX;
    public float PixelsPerMmY { get; } = pixelsPerMmY;

    public void Dispose() => Bitmap.Dispose();
}

/// <summary>
/// Desenha as camadas de um SVG, uma por vez, em bitmaps BGRA com fundo transparente, na
/// resolução pedida. Só o retângulo visível do conteúdo da camada vira pixels.
/// </summary>
public sealed class SvgLayerRasterizer
{
    /// <summary>The renderer lays the document out at 96 pixels per inch.</summary>
    private const float MmPerPixel = 25.4f / 96f;

    private readonly SvgDocument _document;
    private readonly object _gate = new();

    private SvgLayerRasterizer(SvgDocument document)
    {
        _document = document;
    }

    public static SvgLayerRasterizer Load(string svgPath) => new(SvgDocument.Open<SvgDocument>(svgPath));

    /// <summary>
    /// Desenha só a camada de id <paramref name="layerId"/> (vazio = o documento inteiro), com
    /// <paramref name="dpiX"/> x <paramref name="dpiY"/> pontos por polegada. Acima de
    /// <paramref name="maxPixels"/>, a resolução horizontal é reduzida; a vertical (a distância
    /// entre linhas) nunca muda. Retorna null quando a camada não existe ou não desenha nada.
    /// </summary>
    public RasterizedLayer? RenderLayer(string layerId, int dpiX, int dpiY, long maxPixels)
    {
        lock (_gate)
        {
            var layers = _document.Descendants().OfType<SvgGroup>()
                .Where(g => SvgFormatterHelpers.GetAttributeValue(g, SvgLayerProperties.Attributes.GroupMode)
                            == SvgLayerProperties.LayerGroupMode)
                .ToList();
            SvgGroup? target = string.IsNullOrEmpty(layerId)
                ? null
                : layers.FirstOrDefault(l => string.Equals(l.ID, layerId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(layerId) && target == null)
                return null;

            // The other layers are hidden for this drawing only (a parent layer of the target
            // stays visible) and get their own display back afterwards.
            var hidden = new List<(SvgGroup Layer, string Display)>();
            if (target != null)
            {
                foreach (SvgGroup layer in layers)
                {
                    if (ReferenceEquals(layer, target) || IsAncestor(layer, target) || IsAncestor(target, layer))
                        continue;
                    hidden.Add((layer, layer.Display));
                    layer.Display = "none";
                }
            }

            try
            {
                return Render(dpiX, dpiY, maxPixels);
            }
            finally
            {
                foreach (var (layer, display) in hidden)
                    layer.Display = display;
            }
        }
    }

    private RasterizedLayer? Render(int dpiX, int dpiY, long maxPixels)
    {
        using var svg = new SKSvg();
        SKPicture? picture = svg.FromSvgDocument(_document);
        if (picture == null || svg.Drawable is not DrawableBase drawable)
            return null;
        SKRect? visual = ComputeVisualBounds(drawable);
        if (visual is not { Width: > 0, Height: > 0 } bounds)
            return null;

        float widthMm = bounds.Width * MmPerPixel;
        float heightMm = bounds.Height * MmPerPixel;
        float pixelsPerMmY = dpiY / 25.4f;
        float pixelsPerMmX = dpiX / 25.4f;
        int height = Math.Max(1, (int)Math.Ceiling(heightMm * pixelsPerMmY));
        int width = Math.Max(1, (int)Math.Ceiling(widthMm * pixelsPerMmX));
        if ((long)width * height > maxPixels)
        {
            width = (int)Math.Max(1, maxPixels / height);
            pixelsPerMmX = width / widthMm;
        }

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(pixelsPerMmX * MmPerPixel, pixelsPerMmY * MmPerPixel);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
        }

        return new RasterizedLayer(bitmap, bounds.Left * MmPerPixel, bounds.Top * MmPerPixel, pixelsPerMmX, pixelsPerMmY);
    }

    /// <summary>
    /// Retângulo do que é desenhado, com a metade da espessura do traço, nas coordenadas do
    /// desenho; null quando nada é desenhado.
    /// </summary>
    public static SKRect? ComputeVisualBounds(DrawableBase drawable)
    {
        SKRect? result = null;
        // Each drawable's own transform is applied on top of its parents'; the leaves' geometry
        // bounds are local, so they go through the whole chain.
        void Visit(DrawableBase node, SKMatrix parent)
        {
            var t = node.Transform;
            SKMatrix matrix = SKMatrix.Concat(parent, new SKMatrix(t.ScaleX, t.SkewX, t.TransX, t.SkewY, t.ScaleY, t.TransY, 0, 0, 1));
            if (node is DrawableContainer container)
            {
                foreach (DrawableBase child in container.ChildrenDrawables)
                    Visit(child, matrix);
                return;
            }
            if (!node.IsDrawable)
                return;

            var g = node.GeometryBounds;
            var local = new SKRect(g.Left, g.Top, g.Right, g.Bottom);
            if (node.Stroke is { } stroke && stroke.StrokeWidth > 0)
                local.Inflate(stroke.StrokeWidth / 2, stroke.StrokeWidth / 2);
            SKRect rect = matrix.MapRect(local);
            if (rect.Width <= 0 && rect.Height <= 0)
                return;
            result = result is { } r ? SKRect.Union(r, rect) : rect;
        }

        Visit(drawable, SKMatrix.Identity);
        return result;
    }

    private static bool IsAncestor(SvgElement candidate, SvgElement element)
    {
        for (SvgElement? e = element.Parent; e != null; e = e.Parent)
        {
            if (ReferenceEquals(e, candidate))
                return true;
        }
        return false;
    }
}

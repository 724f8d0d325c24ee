using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Svg;
using Svg.Transforms;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using SvgCoreFormatter = DorleLix.Modules.Shared.Features.Svg.SvgFormatter.SvgFormatter;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Импорт SVG файла-источника как <see cref="SvgGroup"/> для вставки в целевой документ.
/// Источник вписывается в текущую область обработки. Порядок детей сохраняет порядок источника.
/// </summary>
public static class SvgImportBuilder
{
    /// <summary>
    /// Создаёт группу-обёртку, содержащую всю геометрию источника.
    /// Группа готова к добавлению в целевой документ.
    ///
    /// <para>Семантика трансформа:</para>
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// Источник вписывается в рабочую область равномерным масштабом
    /// <c>min(1, workArea.Width / boundsW, workArea.Height / boundsH)</c> — крупный источник
    /// уменьшается, мелкий не увеличивается. Результат центрируется в рабочей области.
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// Геометрия источника переводится в мм через <see cref="SvgElementGeometryBuilder.ComputeDocumentToMmMatrix"/>,
    /// после чего итоговый трансформ группы приводится к локальным координатам родителя.
    /// </description>
    /// </item>
    /// </list>
    ///
    /// <para>Числа:</para>
    /// <code>
    /// B  = bounds геометрии источника в мм
    /// s  = min(1, workArea.Width / B.Width, workArea.Height / B.Height)
    /// ox = workArea.X + (workArea.Width - B.Width * s) / 2,   oy = workArea.Y + (workArea.Height - B.Height * s) / 2
    /// T_fit   = Translate(-B.X, -B.Y) * Scale(s, s) * Translate(ox, oy)
    /// T_final = ComputeDocumentToMmMatrix * T_fit * parentToMm⁻¹
    /// </code>
    /// </summary>
    public static SvgGroup? BuildImportGroup(
        string sourcePath,
        Matrix parentToMm,
        Rect workAreaLocalMm,
        SvgDocument targetDoc)
    {
        // An empty or negative work area has no fit, and a parent matrix that cannot be inverted
        // cannot map mm back into parent coordinates.
        if (workAreaLocalMm.Width <= 0 || workAreaLocalMm.Height <= 0
            || !parentToMm.TryInvert(out var mmToParent))
        {
            return null;
        }

        SvgDocument? srcDoc;
        try
        {
            // A file that fails to open or parse gives null instead of an exception.
            srcDoc = SvgDocument.Open(sourcePath);
        }
        catch
        {
            return null;
        }

        if (srcDoc == null)
            return null;

        // Перевод координат источника в мм.
        var documentToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(srcDoc, sourcePath);

        // Берутся только видимые элементы и <defs> верхнего уровня источника.
        var opaqueChildren = srcDoc.Children
            .Where(c => c is SvgVisualElement or SvgDefinitionList)
            .ToList();
        if (opaqueChildren.Count == 0)
            return null;

        // Нормализация текста источника: кавычки font-family, пробелы, text-anchor.
        SvgCoreFormatter.NormalizeFontFamilyQuotes(srcDoc.Descendants());
        SvgCoreFormatter.NormalizeTextWhitespace(srcDoc.Descendants());
        SvgCoreFormatter.NormalizeTextAnchorLikeInkscape(srcDoc.Descendants());

        var wrapper = new SvgGroup();
        var clones = new List<SvgElement>();
        foreach (var src in opaqueChildren)
        {
            var clone = src.DeepCopy();
            wrapper.Children.Add(clone);
            // DefinitionList (<defs> внутри source) в bounds не учитываются.
            if (src is SvgVisualElement)
                clones.Add(clone);
        }

        // Bounds видимых копий в мм.
        Rect? bounds = default;
        foreach (var ch in clones)
        {
            var b = SvgElementGeometryBuilder.Build(ch, documentToMm);
            // Elements with no measurable geometry add nothing to the bounds. If none have any,
            // the import returns null.
            if (b == null)
                continue;
            var r = b.Bounds;
            bounds = bounds.HasValue ? bounds.Value.Union(r) : r;
        }

        if (!bounds.HasValue)
            return null;
        var bb = bounds.Value;

        // Равномерный масштаб вписывания в рабочую область, без увеличения (не больше 1).
        var fitMarginX = bb.Width > 0 ? workAreaLocalMm.Width / bb.Width : double.PositiveInfinity;
        var fitMarginY = bb.Height > 0 ? workAreaLocalMm.Height / bb.Height : double.PositiveInfinity;
        var sFit = Math.Min(1, Math.Min(fitMarginX, fitMarginY));

        // Левый верхний угол отмасштабированного источника, центрированного в рабочей области.
        var offset = new Point(
            workAreaLocalMm.X + (workAreaLocalMm.Width - bb.Width * sFit) / 2,
            workAreaLocalMm.Y + (workAreaLocalMm.Height - bb.Height * sFit) / 2);

        // Сдвиг bounds в начало координат, масштаб, перенос в центр; затем в локальные мм родителя.
        var mmFit = Matrix.CreateTranslation(-bb.X, -bb.Y)
                    * Matrix.CreateScale(sFit, sFit)
                    * Matrix.CreateTranslation(offset.X, offset.Y);
        // Avalonia matrices apply left to right. Document units go to mm first, then the fit, then
        // back into the parent's local frame.
        var finalMatrix = documentToMm * mmFit * mmToParent;

        // An identity result leaves the wrapper without a transform attribute.
        if (!SvgTransformCollectionFactory.IsIdentity(finalMatrix))
            wrapper.Transforms = SvgTransformCollectionFactory.Build(finalMatrix);

        // Runs before the wrapper is attached, so ids are checked against the target document
        // without the imported elements in it.
        SvgImportSanitizer.Sanitize(wrapper, targetDoc, "imp");

        return wrapper;
    }
}

/// <summary>
/// Готовит импортированное дерево перед вставкой в целевой документ:
/// переименование <c>id</c>, конфликтующих с документом или между собой, с согласованной
/// подменой ссылок, и удаление номера объекта, унаследованного от источника.
/// </summary>
internal static class SvgImportSanitizer
{
    public static void Sanitize(
        SvgElement importRoot,
        SvgDocument targetDoc,
        string idPrefix = "imp")
    {
        foreach (var element in Descendants(importRoot))
        {
            // Номер объекта из источника не переносится.
            element.CustomAttributes.Remove(SvgLayerProperties.Attributes.ObjectNumber);
        }

        var map = new Dictionary<string, string>();
        var used = new HashSet<string>();
        foreach (var element in Descendants(importRoot))
        {
            var original = element.ID;
            if (string.IsNullOrEmpty(original))
                continue;

            // An id collides if an earlier imported element already took it or the target document
            // has it. The first holder of a free id keeps it, and later duplicates are renamed.
            var collides = used.Contains(original) || targetDoc.GetElementById(original) != null;
            if (!collides)
            {
                used.Add(original);
                continue;
            }

            var replacement = UniqueId(original, targetDoc, used, idPrefix);
            used.Add(replacement);
            element.ID = replacement;
            // TryAdd keeps only the first rename recorded for an original id, so every reference
            // to that id gets one replacement.
            map.TryAdd(original, replacement);
        }

        if (map.Count == 0)
            return;

        // Every element is rewritten, not only the renamed ones, because references to a renamed
        // id can sit anywhere in the imported tree.
        foreach (var element in Descendants(importRoot))
            RewriteReferences(element, map);
    }

    private static IEnumerable<SvgElement> Descendants(SvgElement root)
    {
        // Pre-order traversal that includes the root itself.
        yield return root;
        foreach (SvgElement child in root.Children)
        {
            foreach (SvgElement descendant in Descendants(child))
                yield return descendant;
        }
    }

    private static string UniqueId(
        string baseId,
        SvgDocument doc,
        HashSet<string> used,
        string prefix)
    {
        for (var n = 1; ; n++)
        {
            // With prefix "imp" and base "grad", candidates run imp1_grad, imp2_grad and so on,
            // until one is free both in the batch and in the target document.
            var candidate = $"{prefix}{n}_{baseId}";
            if (!used.Contains(candidate) && doc.GetElementById(candidate) == null)
                return candidate;
        }
    }

    private static void RewriteReferences(SvgElement element, IReadOnlyDictionary<string, string> map)
    {
        if (element is SvgVisualElement visual)
        {
            visual.Fill = RemapPaint(visual.Fill, map);
            visual.Stroke = RemapPaint(visual.Stroke, map);
            visual.ClipPath = RemapUri(visual.ClipPath, map);
            visual.Filter = RemapUri(visual.Filter, map);
        }

        if (element is SvgUse use)
            use.ReferencedElement = RemapUri(use.ReferencedElement, map);

        // mask / style / любые другие ref-атрибуты — правим текст любого атрибута с '#'.
        foreach (var key in element.CustomAttributes.Keys.ToList())
        {
            var value = element.CustomAttributes[key];
            var replaced = RemapReferenceString(value, map);
            // Only changed values are written back. Writing inside the loop is possible because
            // the keys were copied beforehand.
            if (!ReferenceEquals(replaced, value) && replaced != value)
                element.CustomAttributes[key] = replaced;
        }
    }

    private static SvgPaintServer RemapPaint(
        SvgPaintServer paint,
        IReadOnlyDictionary<string, string> map)
    {
        if (paint is SvgDeferredPaintServer deferred)
        {
            var id = deferred.DeferredId;
            if (id != null)
            {
                var replaced = RemapReferenceString(id, map);
                if (replaced != id)
                    return new SvgDeferredPaintServer(replaced, deferred.FallbackServer);
            }
        }

        return paint;
    }

    private static Uri? RemapUri(Uri? uri, IReadOnlyDictionary<string, string> map)
    {
        if (uri == null)
            return null;

        var original = uri.OriginalString;
        var replaced = RemapReferenceString(original, map);
        // RelativeOrAbsolute lets a bare "#id" fragment parse.
        return replaced != original ? new Uri(replaced, UriKind.RelativeOrAbsolute) : uri;
    }

    /// <summary>
    /// Значения без '#' не трогаем. Ссылка <c>#id</c> заменяется, только если за id не следует
    /// символ идентификатора, — так исключаются префиксные совпадения. SVG-id регистрозависимы,
    /// поэтому без <c>IgnoreCase</c>.
    /// </summary>
    private static string RemapReferenceString(
        string value,
        IReadOnlyDictionary<string, string> map)
    {
        if (string.IsNullOrEmpty(value) || value.IndexOf('#') < 0)
            return value;

        foreach (var (original, replacement) in map)
        {
            // The lookahead stops "#a" from matching inside "#ab". With a→imp1_a, "url(#a)"
            // becomes "url(#imp1_a)" and "#ab" stays as it is.
            value = Regex.Replace(
                value,
                "#" + Regex.Escape(original) + @"(?![A-Za-z0-9_\-.:])",
                "#" + replacement);
        }

        return value;
    }
}

/// <summary>
/// Изменения DOM объекта workspace: перенос в другой слой
/// (<see cref="SvgWorkspaceLayer.GroupElement"/>).
/// </summary>
public static class SvgLayerReparentService
{
    /// <summary>
    /// Переносит документный объект в другой слой. Трансформ объекта пересчитывается так,
    /// чтобы он визуально не сдвигался — компенсацией <c>T_parent</c> целевого слоя.
    /// </summary>
    public static void MoveObjectToLayer(SvgWorkspaceObject obj, SvgWorkspaceLayer targetLayer)
    {
        if (ReferenceEquals(obj.OwnerLayer, targetLayer)
            && ReferenceEquals(obj.ParentGroup, targetLayer.GroupElement))
            return;

        MoveElementToGroup(obj.Element, targetLayer.GroupElement);
    }

    /// <summary>
    /// Переносит элемент в конец целевой группы с компенсацией трансформа, ровно по той же
    /// схеме, что <see cref="MoveObjectToLayer"/>.
    /// </summary>
    public static void MoveElementToGroup(SvgElement element, SvgGroup targetGroup)
    {
        var sourceGroup = element.Parent as SvgGroup;
        if (ReferenceEquals(sourceGroup, targetGroup))
            return;

        // The compensation must be computed while the element still hangs under its old parent,
        // because its own world matrix is read through the current ancestor chain. Removing it
        // first would lose the old parents' transforms.
        var parentMatrix = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(targetGroup);
        element.Transforms = ComputeCompensatedTransforms(element, parentMatrix);

        sourceGroup?.Children.Remove(element);
        targetGroup.Children.Add(element);
    }

    /// <summary>
    /// Трансформ элемента после перемещения под целевого предка: визуальная матрица сохраняется
    /// (<c>T_new = self · target⁻¹</c>).
    /// </summary>
    public static SvgTransformCollection ComputeCompensatedTransforms(
        SvgElement element,
        Matrix targetAncestorsMatrix)
    {
        var self = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(element);
        // If the target chain cannot be inverted, the element keeps its existing transform.
        return targetAncestorsMatrix.TryInvert(out var inverse)
            ? SvgTransformCollectionFactory.Build(self * inverse)
            : element.Transforms ?? new SvgTransformCollection();
    }
}

/// <summary>
/// Применение преобразования, заданного в мм рабочей области, к трансформу объекта
/// с пересчётом в систему координат его родителя.
/// </summary>
public static class SvgObjectTransformService
{
    /// <summary>
    /// <paramref name="deltaMm"/> — преобразование в мм рабочей области;
    /// <paramref name="documentToMm"/> — перевод координат документа в мм.
    /// </summary>
    public static bool ApplyDeltaMm(
        SvgElement element,
        Matrix deltaMm,
        Matrix documentToMm)
    {
        if (!documentToMm.TryInvert(out var mmToDocument))
            return false;

        // An element without a parent is treated as sitting in document space.
        var ownerWorldMatrix = element.Parent is { } parent
            ? SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(parent)
            : Matrix.Identity;
        if (!ownerWorldMatrix.TryInvert(out var worldToOwnerDocument))
            return false;

        var self = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(element);
        // The element's world matrix goes into mm, takes the delta there, returns to document
        // units and is then expressed relative to its parent. If documentToMm scales by 0.5, a 5
        // mm shift moves the element 10 document units.
        var composedWorld = self * documentToMm * deltaMm * mmToDocument;
        var composed = composedWorld * worldToOwnerDocument;
        element.Transforms = SvgTransformCollectionFactory.Build(composed);
        return true;
    }

}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;
using Svg.Transforms;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceEditorViewModel
{
    [Reactive] public SvgCanvasTool ActiveTool { get; set; } = SvgCanvasTool.Select;
    [Reactive] public SelectionHandleMode HandleMode { get; set; } = SelectionHandleMode.Scale;
    [Reactive] public Rect? SelectionBoundsCanvasMm { get; private set; }
    [Reactive] public IBrush? SelectionLayerBrush { get; private set; }
    [Reactive] public Rect? RubberBandRectMm { get; private set; }
    [Reactive] public Point? ShapeStartMm { get; private set; }
    [Reactive] public Point? ShapeCurrentMm { get; private set; }
    [Reactive] public Matrix? PreviewDeltaCanvas { get; private set; }
    [Reactive] public Matrix? PreviewTransform { get; private set; }
    [Reactive] public IReadOnlyList<Geometry>? PreviewGeometries { get; private set; }
    [Reactive] public Rect? PreviewBoundsMm { get; private set; }
    [Reactive] public bool IsTransforming { get; private set; }
    [Reactive] public bool ShowObjectHighlight { get; set; } = true;
    [Reactive] public bool ShowAllObjectsOutline { get; set; } = true;
    [Reactive] public bool ShowAllObjectsFill { get; set; }

    [Reactive] public double ContentOffsetX { get; set; }
    [Reactive] public double ContentOffsetY { get; set; }
    [Reactive] public double CanvasWidthMm { get; set; }
    [Reactive] public double CanvasHeightMm { get; set; }

    public bool IsDragging => _dragKind != SvgWorkspaceEditorViewModel.DragKind.None || IsNodeDragging;

    [Reactive] public bool HasSelection { get; private set; }
    [Reactive] public bool CanDeleteSelection { get; private set; }
    [Reactive] public bool IsSelectionFullyLocked { get; private set; }
    [Reactive] public bool CanGroupSelection { get; private set; }

    private void InitializeConvertToPath()
    {
        // Habilitado quando a selecao tem algo a converter e nenhuma conversao esta em andamento.
        ConvertToPathCommand = ReactiveCommand.CreateFromTask(ConvertSelectionToPathAsync,
            this.WhenAnyValue(x => x.CanConvertToPath,
                              x => x.IsConvertingToPath,
                              (can, busy) => can && !busy));

        // A selecao pertence ao `SvgLayerManagerViewModel`; reavalia o habilitador quando ela
        // muda, assim o botao reflete a selecao sem o usuario ter que reclicar.
        _layerManager.SelectionChanged += () => CanConvertToPath = PlanConvertToPath().Targets.Count > 0;
    }

    /// <summary>
    /// Formas basicas que viram caminho: retangulo, elipse, circulo, linha, polilinha e poligono.
    /// </summary>
    private static bool IsConvertibleShape(SvgElement element)
        => element is SvgRectangle or SvgEllipse or SvgCircle or SvgLine or SvgPolyline or SvgPolygon;

    /// <summary>
    /// Planeja a conversao em caminho. So vira caminho o que tem cara de forma: um texto
    /// ou uma das formas basicas. Imagem, video e demais objetos nao viram nada, e grupo
    /// vira so os seus filhos. Tambem o caminho fica fora: ja e um caminho.
    /// </summary>
    private ConvertPlan PlanConvertToPath()
    {
        ConvertPlan plan = new();

        void Visit(SvgWorkspaceObject obj, bool lockedAbove, bool hiddenAbove)
        {
            // Locked and hidden states pass down from every ancestor. A group is never counted
            // itself, only its leaves.
            bool locked = lockedAbove || obj.EffectiveIsLocked;
            bool hidden = hiddenAbove || !obj.IsVisible;
            if (obj.IsGroup)
            {
                foreach (SvgWorkspaceObject child in obj.Children)
                {
                    Visit(child, locked, hidden);
                }
            }
            else if (obj.Element is SvgPath)
            {
                // Type is checked before lock and visibility, so a locked path or a hidden image
                // is counted as a path or as unsupported. Each leaf lands in exactly one bucket.
                plan.AlreadyPaths++;
            }
            else if (obj.Element is not SvgVisualElement visual
                     || (visual is not SvgText && !IsConvertibleShape(visual)))
            {
                plan.Unsupported++;
            }
            else if (locked)
            {
                plan.Locked++;
            }
            else if (hidden)
            {
                plan.Hidden++;
            }
            else
            {
                plan.Targets.Add(new ConvertTarget(obj, visual));
            }
        }

        foreach (SvgWorkspaceObject topLevel in GetBooleanOperands())
        {
            Visit(topLevel, lockedAbove: false, hiddenAbove: false);
        }

        return plan;
    }

    /// <summary>
    /// Converte os objetos selecionados em caminho. O texto vira o contorno devolvido pelo
    /// conversor e segue visivel, editavel e selecionavel como qualquer caminho.
    /// </summary>
    /// <remarks>
    /// Grupo nunca e trocado por caminho e continua grupo, com os filhos convertidos dentro.
    /// O que nao virou caminho por algum motivo fica onde estava; o aviso lista o motivo.
    /// </remarks>
    public async Task ConvertSelectionToPathAsync()
    {
        // The command's can-execute already blocks re-entry, but this method is public, so it
        // checks again here.
        if (IsDragging || IsConvertingToPath)
        {
            return;
        }

        // Fecha uma edicao de texto pendente antes: a conversao mexe no texto e
        // reconstroi as camadas.
        CommitTextContentEdit();

        // Uma falha do conversor nunca passa em silencio para quem clicou.
        try
        {
            await ConvertSelectionToPathCoreAsync();
        }
        catch (Exception ex)
        {
            ShowShapeEditNotice(ConvertToPathTitle, $"Não foi possível converter em caminho: {ex.Message}");
        }
    }

    private async Task ConvertSelectionToPathCoreAsync()
    {
        SvgModuleFacade? facade = _layerManager.SelectedSvg;
        // With no document loaded the method returns without a notice.
        if (facade?.Formatter?.SvgDoc == null)
        {
            return;
        }

        // Selecionado pela camada: grupo (mesmo dentro de outro grupo) serve, e o grupo
        // converte por baixo, filho a filho.
        ConvertPlan plan = PlanConvertToPath();
        List<ConvertTarget> targets = plan.Targets;
        if (targets.Count == 0)
        {
            // With nothing selected no notice is shown. With a selection, the notice says why
            // nothing qualified.
            if (_layerManager.SelectedObjects.Count > 0)
            {
                ShowShapeEditNotice(ConvertToPathTitle, DescribeNothingToConvert(plan));
            }
            return;
        }

        // This is captured before the swap so the selection can be mapped onto the new paths.
        // Groups are never replaced and map to themselves.
        List<SvgElement> originalSelection =
            _layerManager.SelectedObjects.Select(o => o.Element).ToList();

        // Contornos dos textos, obtidos pelos Ids temporarios da copia serializada. Os Ids
        // reais sao restaurados antes de mexer no documento de verdade.
        List<ConvertTarget> textTargets = targets.Where(t => t.IsText).ToList();
        Dictionary<SvgElement, TextOutline?> outlines = new();
        // Without text the converter is never called and the stale check is skipped, because
        // shapes are built synchronously with no await in between.
        if (textTargets.Count > 0)
        {
            // Assinaturas antes do await, para detectar textos alterados durante a conversao.
            Dictionary<SvgVisualElement, string> signatures = textTargets.ToDictionary(
                t => t.Element, t => t.Element.GetXML());
            // The temporary ids come back in the order of textTargets, and the loop below relies
            // on that order.
            string snapshot = SerializeWithTemporaryIds(facade, textTargets.Select(t => t.Element).ToList(), out IReadOnlyList<string> tempIds);

            // The flag also feeds the command's can-execute, so the button stays disabled while
            // the converter runs. The finally clears it even if the converter throws, and the
            // exception then reaches the notice in ConvertSelectionToPathAsync.
            IsConvertingToPath = true;
            IReadOnlyDictionary<string, TextOutline> converted;
            try
            {
                converted = await TextToPathConverter!.ConvertAsync(snapshot, tempIds);
            }
            finally
            {
                IsConvertingToPath = false;
            }

            // Durante o await pode ter aberto outro SVG ou a selecao ter mudado; e, mesmo no
            // mesmo documento, os textos podem ter mudado. Nesse caso nada e aplicado:
            // converter o objeto errado ou sobrescrever a edicao feita em paralelo nunca e a
            // consequencia certa.
            ConvertPlan planNow = PlanConvertToPath();
            // Applies nothing unless all three still hold after the await: the same document is
            // selected, the target elements are the same instances in the same order, and each
            // text's XML matches its signature from before the await.
            if (!ReferenceEquals(_layerManager.SelectedSvg, facade)
                || !planNow.Targets.Select(t => t.Element).SequenceEqual(plan.Targets.Select(t => t.Element))
                || textTargets.Any(t => t.Element.GetXML() != signatures[t.Element]))
            {
                ShowShapeEditNotice(ConvertToPathTitle, "A seleção ou os textos mudaram enquanto a conversão rodava. Nada foi alterado: converta de novo.");
                return;
            }

            for (int i = 0; i < textTargets.Count; i++)
            {
                // Index i pairs textTargets[i] with tempIds[i]. An id the converter left out maps
                // to null, and that text is then listed as unconverted instead of failing the run.
                outlines[textTargets[i].Element] = converted.TryGetValue(tempIds[i], out TextOutline outline) ? outline : null;
            }
        }

        // O que acaba sem contorno, ou sem um grupo pai onde ser trocado, nao e trocado e
        // fica listado.
        List<ConvertToPathOperation.Entry> entries = new();
        List<string> unconverted = new();
        foreach (ConvertTarget target in plan.Targets)
        {
            SvgPath? path = target.IsText
                ? (outlines.GetValueOrDefault(target.Element) is { } outline ? BuildTextPath(target.Element, outline) : null)
                : BuildShapePath(target.Element);
            if (path == null)
            {
                unconverted.Add(target.IsText ? "texto sem contorno (vazio ou só espaços)" : "forma sem contorno (tamanho zero)");
            }
            else if (target.Element.Parent is SvgGroup owner)
            {
                // Only an element whose parent is an SvgGroup gets an entry, because the operation
                // swaps it inside that owner.
                entries.Add(new ConvertToPathOperation.Entry(owner, target.Element, path));
            }
            else
            {
                // Sem grupo pai nao ha onde trocar o elemento.
                unconverted.Add(target.IsText ? "texto sem contorno (vazio ou só espaços)" : "forma sem contorno (tamanho zero)");
            }
        }
        if (entries.Count == 0)
        {
            ShowShapeEditNotice(ConvertToPathTitle, $"Nada foi convertido: {DescribeUnconverted(unconverted, plan)}.");
            return;
        }

        // Encerra a edicao de nos antes de trocar os elementos.
        EndNodeEdit();

        ConvertToPathOperation op = new(entries);
        // Aplica primeiro e so depois empilha na historia.
        op.Redo();
        _layerManager.RecordHistory(op);

        facade.Formatter!.IsSaved = false;
        // Layers must be rebuilt before reselecting, because ReplaceSelection looks objects up in
        // AllObjectsRecursive, which has to contain the new paths.
        _layerManager.RebuildLayers();

        // Remapeia a selecao dos elementos antigos para os caminhos novos.
        Dictionary<SvgElement, SvgElement> replacement = entries.ToDictionary(e => e.Before, e => (SvgElement)e.After);
        // Example: with selection {text A, group G} and A replaced by path P, the new selection is
        // {P, G}.
        HashSet<SvgElement> reselect = new(originalSelection.Select(e => replacement.GetValueOrDefault(e) ?? e));
        _layerManager.ReplaceSelection(_layerManager.AllObjectsRecursive.Where(o => reselect.Contains(o.Element)).ToList());

        // Sincroniza o documento em segundo plano e atualiza a previa quando terminar.
        facade.QueueBackgroundDocumentSync(_layerManager.NotifyPreviewRefreshed);

        // A conversion where everything was converted and nothing was skipped shows no notice.
        if (unconverted.Count > 0 || plan.Locked + plan.Hidden + plan.Unsupported > 0)
        {
            ShowShapeEditNotice(ConvertToPathTitle,
                $"{Count(entries.Count, "objeto convertido", "objetos convertidos")}. Ficaram como estavam: {DescribeUnconverted(unconverted, plan)}.");
        }
    }

    /// <summary>
    /// Copia do documento onde cada texto candidato responde pelo Id temporario no lugar
    /// do real. Serializa dentro do <c>try/finally</c> que restaura os Ids logo em seguida:
    /// nenhum await entra no meio, entao a UI nunca percebe a troca momentanea.
    /// </summary>
    private static string SerializeWithTemporaryIds(SvgModuleFacade facade, IReadOnlyList<SvgElement> texts,
                                                    out IReadOnlyList<string> tempIds)
    {
        List<string> realIds = texts.Select(t => t.ID).ToList();
        List<string> temps = new(texts.Count);
        try
        {
            for (int i = 0; i < texts.Count; i++)
            {
                // The index ties each temporary id to texts[i] and to the caller's tempIds[i].
                string temp = $"ds5-texto-{i}";
                temps.Add(temp);
                texts[i].ID = temp;
            }

            tempIds = temps;
            return facade.Formatter!.SerializeSnapshot();
        }
        finally
        {
            // realIds was captured before any renaming, so the real ids come back even when a
            // rename or the serialization throws partway.
            for (int i = 0; i < texts.Count; i++)
            {
                texts[i].ID = realIds[i];
            }
        }
    }

    /// <summary>
    /// Caminho do texto: o contorno devolvido pelo conversor, com o visual do texto e a
    /// transformacao de <see cref="TextOutline.Transform"/> (nenhuma, quando ausente).
    /// </summary>
    private static SvgPath BuildTextPath(SvgVisualElement text, TextOutline outline)
    {
        // A missing Transform gives the path an empty transform collection, not the text's own
        // transforms.
        SvgPath path = new SvgPath { PathData = SvgPathBuilder.Parse(outline.PathData) };
        CopyElementAppearance(text, path);
        ((SvgElement)path).Transforms = outline.Transform == null
            ? new SvgTransformCollection()
            : (SvgTransformCollection)new SvgTransformConverter().ConvertFrom(outline.Transform);
        return path;
    }

    /// <summary>
    /// Caminho da forma, lido pelo modelo de nos e com o visual da forma; null quando a
    /// forma nao tem contorno.
    /// </summary>
    private static SvgPath? BuildShapePath(SvgVisualElement shape)
    {
        PathModel? model = SvgPathModelReader.Read(shape);
        if (model == null || model.IsEmpty)
        {
            return null;
        }

        SvgPath path = new SvgPath { PathData = SvgPathModelWriter.ToSegments(model) };
        CopyElementAppearance(shape, path);
        return path;
    }

    /// <summary>
    /// Zero takes the plural. Count(1, ...) gives "1 objeto convertido", and Count(0, ...) gives "0
    /// objetos convertidos".
    /// </summary>
    private static string Count(int n, string singular, string plural) => $"{n} {(n == 1 ? singular : plural)}";

    private static string DescribeNothingToConvert(ConvertPlan plan)
    {
        List<string> skipped = DescribeSkipped(plan);
        // The fallback covers a selection whose walk counted nothing, such as groups with no
        // children.
        return skipped.Count > 0
            ? $"Nada a converter: {string.Join("; ", skipped)}."
            : "A seleção não tem nada que dê para converter em caminho.";
    }

    private static string DescribeUnconverted(List<string> unconverted, ConvertPlan plan)
    {
        List<string> reasons = DescribeSkipped(plan);
        // Skipped reasons come first. Identical unconverted reasons are merged with a count, so
        // two zero-size shapes become "2 forma sem contorno (tamanho zero)".
        reasons.AddRange(unconverted.GroupBy(r => r).Select(g => $"{g.Count()} {g.Key}"));
        return string.Join("; ", reasons);
    }

    private static List<string> DescribeSkipped(ConvertPlan plan)
    {
        List<string> reasons = new();
        if (plan.AlreadyPaths > 0)
        {
            reasons.Add(Count(plan.AlreadyPaths, "já é um caminho", "já são caminhos"));
        }
        if (plan.Unsupported > 0)
        {
            reasons.Add(Count(plan.Unsupported, "é de um tipo que não vira caminho (imagem, por exemplo)", "são de tipos que não viram caminho (imagem, por exemplo)"));
        }
        if (plan.Locked > 0)
        {
            reasons.Add(Count(plan.Locked, "está travado", "estão travados"));
        }
        if (plan.Hidden > 0)
        {
            reasons.Add(Count(plan.Hidden, "está oculto", "estão ocultos"));
        }
        return reasons;
    }
}

/*
 * Holds the bindable state of the SVG workspace editor, which covers selection fill and stroke
 * flags, transform and text fields, toolbar visibility flags, undo and redo flags, commands,
 * dialogs and callbacks the host assigns. Properties marked Reactive raise change notifications
 * through ReactiveUI's Fody weaver. The expression-bodied flags and widths return the Value of
 * private backing fields. CheckFontAvailability reads the document of the selected layer and opens
 * a dialog that names uninstalled font families. PrepareSvgSourceAsync turns an import path into
 * something the SVG loader can open: a converted PDF, a temporary SVG from DXF, or the path
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg.DxfImport;
using DorleLix.Modules.Shared.Features.Svg.PdfImport;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceEditorViewModel
{
    /// <summary>
    /// Capability and state flags for the current selection have private setters, so only the view
    /// model changes them and the view can only read and bind to them.
    /// </summary>
    [Reactive] public bool CanUngroupSelection { get; private set; }
    [Reactive] public bool CanFillSelection { get; private set; }
    [Reactive] public bool IsSelectionFilled { get; private set; }
    [Reactive] public bool CanStrokeSelection { get; private set; }
    [Reactive] public bool IsSelectionStroked { get; private set; }
    /// <summary>
    /// Fill and stroke edit fields are public and settable, so the view writes the values the user
    /// edits straight into them.
    /// </summary>
    [Reactive] public Color FillColor { get; set; }
    [Reactive] public double FillOpacityPercent { get; set; }
    [Reactive] public Color StrokeColor { get; set; }
    [Reactive] public double StrokeOpacityPercent { get; set; }
    [Reactive] public double StrokeWidthMm { get; set; }
    /// <summary>
    /// Polygon side count and corner radius are editable only while the matching CanEdit flag below
    /// is true for the selection.
    /// </summary>
    [Reactive] public int PolygonSides { get; set; }
    [Reactive] public double ShapeCornerRadiusMm { get; set; }
    [Reactive] public bool CanEditPolygonSides { get; private set; }
    [Reactive] public bool CanEditShapeCornerRadius { get; private set; }

    /// <summary>
    /// Transform fields for the selection: position and size in millimetres, scale in percent,
    /// rotation and skew in degrees.
    /// </summary>
    [Reactive] public double FieldXMm { get; set; }
    [Reactive] public double FieldYMm { get; set; }
    [Reactive] public double FieldWidthMm { get; set; }
    [Reactive] public double FieldHeightMm { get; set; }
    [Reactive] public double FieldScalePercent { get; set; }
    [Reactive] public double FieldRotationDeg { get; set; }
    [Reactive] public double FieldSkewDeg { get; set; }
    [Reactive] public bool KeepProportions { get; set; }

    public ReactiveCommand<Unit, Unit> ToggleKeepProportionsCommand { get; }

    /// <summary>
    /// Text selection state. FieldTextContent is nullable, so no text may be loaded.
    /// </summary>
    [Reactive] public bool IsTextSelection { get; private set; }
    [Reactive] public bool IsTextContentEditable { get; private set; }
    [Reactive] public bool IsEditingTextContent { get; private set; }
    [Reactive] public string? FieldTextContent { get; set; }

    /// <summary>
    /// Matrix, size, font and brush used to lay out the in-place text editor over the selected text
    /// element.
    /// </summary>
    [Reactive] public Avalonia.Matrix TextEditMatrix { get; private set; }
    [Reactive] public double TextEditWidth { get; private set; }
    [Reactive] public double TextEditHeight { get; private set; }
    [Reactive] public double TextEditFontSize { get; private set; }
    [Reactive] public FontWeight TextEditFontWeight { get; private set; }
    [Reactive] public FontStyle TextEditFontStyle { get; private set; }
    [Reactive] public TextAlignment TextEditTextAlignment { get; private set; }
    [Reactive] public FontFamily TextEditFontFamily { get; private set; }
    [Reactive] public IBrush TextEditForeground { get; private set; }

    /// <summary>
    /// Font edit fields. Bold and italic are also flipped by the toggle commands below.
    /// </summary>
    [Reactive] public double FieldFontSizeMm { get; set; }
    [Reactive] public bool FieldFontBold { get; set; }
    [Reactive] public bool FieldFontItalic { get; set; }
    [Reactive] public string? FieldFontFamily { get; set; }

    public ReactiveCommand<Unit, Unit> ToggleFontBoldCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleFontItalicCommand { get; }

    /// <summary>
    /// Each get returns the current Value of SystemFontFamilies instead of keeping its own copy.
    /// </summary>
    public IReadOnlyList<string> FontFamilyOptions => SystemFontFamilies.Value;

    /// <summary>
    /// These read-only flags only return their backing field's Value, so they change only when that
    /// field does.
    /// </summary>
    public bool IsSelectToolActive => _isSelectToolActive.Value;
    public bool IsPanToolActive => _isPanToolActive.Value;
    public bool IsRectangleToolActive => _isRectangleToolActive.Value;
    public bool IsEllipseToolActive => _isEllipseToolActive.Value;
    public bool IsLineToolActive => _isLineToolActive.Value;
    public bool IsPolygonToolActive => _isPolygonToolActive.Value;
    public bool IsTextToolActive => _isTextToolActive.Value;
    public bool HasToolbarContent => _hasToolbarContent.Value;
    public bool ShowTransformFields => _showTransformFields.Value;
    public bool ShowFontFields => _showFontFields.Value;
    public bool ShowPolygonSides => _showPolygonSides.Value;
    public bool ShowShapeCornerRadius => _showShapeCornerRadius.Value;

    /// <summary>
    /// Compact mode and the active group decide which group of toolbar fields and which field
    /// widths the flags below expose.
    /// </summary>
    [Reactive] public bool IsCompactToolbar { get; set; }
    [Reactive] public SvgToolbarGroup ActiveToolbarGroup { get; set; }

    public bool ShowToolbarGroupSelector => _showToolbarGroupSelector.Value;
    public bool ShowSizeFields => _showSizeFields.Value;
    public bool ShowPositionFields => _showPositionFields.Value;
    public bool ShowRotationFields => _showRotationFields.Value;
    public bool IsSizeGroupActive => _isSizeGroupActive.Value;
    public bool IsPositionGroupActive => _isPositionGroupActive.Value;
    public bool IsRotationGroupActive => _isRotationGroupActive.Value;
    public double ToolbarFieldWidth => _toolbarFieldWidth.Value;
    public double ToolbarSmallFieldWidth => _toolbarSmallFieldWidth.Value;
    public double ToolbarCountFieldWidth => _toolbarCountFieldWidth.Value;
    public double ToolbarComboWidth => _toolbarComboWidth.Value;

    [Reactive] public bool CanUndo { get; private set; }
    [Reactive] public bool CanRedo { get; private set; }

    /// <summary>
    /// SetToolCommand takes the tool to switch to. The parameterless commands act on the current
    /// selection or the history.
    /// </summary>
    public ReactiveCommand<SvgCanvasTool, Unit> SetToolCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSelectionCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleSelectionLockCommand { get; }
    public ReactiveCommand<Unit, Unit> GroupSelectionCommand { get; }
    public ReactiveCommand<Unit, Unit> UngroupSelectionCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleFillCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleStrokeCommand { get; }
    public ReactiveCommand<Unit, Unit> InvertColorsCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetSelectionTransformsCommand { get; }
    public ReactiveCommand<Unit, Unit> UndoCommand { get; }
    public ReactiveCommand<Unit, Unit> RedoCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportImageCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportSvgCommand { get; }
    /// <summary>
    /// The host assigns these delegates for file picking, reading the external clipboard and
    /// turning EMF bytes into SVG text. Each is nullable and may stay unset.
    /// </summary>
    public Func<Task<string?>>? ImageFilePicker { get; set; }
    public Func<Task<string?>>? SvgImportFilePicker { get; set; }
    public Func<ExternalClipboardContent>? ExternalClipboardReader { get; set; }
    public Func<byte[], Task<string?>>? EmfToSvgConverter { get; set; }

    /// <summary>
    /// Starts at the first entry of SvgAlignReferenceOption.All, so that list must not be empty.
    /// </summary>
    [Reactive] public SvgAlignReferenceOption SelectedAlignReference { get; set; } = SvgAlignReferenceOption.All[0];

    public IReadOnlyList<SvgAlignReferenceOption> AlignReferenceOptions => SvgAlignReferenceOption.All;
    /// <summary>
    /// The edge to align to and the axis to mirror across come in as command parameters.
    /// </summary>
    public ReactiveCommand<SvgAlignEdge, Unit> AlignSelectionCommand { get; }
    public ReactiveCommand<Unit, Unit> CenterSelectionOnPageCommand { get; }
    public ReactiveCommand<SvgMirrorAxis, Unit> MirrorSelectionCommand { get; }

    public ImageTraceDialogViewModel ImageTraceDialog { get; }

    [Reactive] public bool CanTraceSelectedImage { get; private set; }

    public ReactiveCommand<Unit, Unit> TraceImageCommand { get; }

    public ReplicateDialogViewModel ReplicateDialog { get; }

    public ReactiveCommand<Unit, Unit> ReplicateSelectionCommand { get; }

    public DistributeDialogViewModel DistributeDialog { get; }

    /// <summary>
    /// Shared popup dialog models: each method below sets Message first and then calls Open.
    /// </summary>
    public PopupDialogViewModel DistributeOverflowDialog { get; }
    public PopupDialogViewModel MissingFontsDialog { get; }

    public void CheckFontAvailability()
    {
        // The null-conditional chain returns null when no layer is selected or when it has no
        // formatter or document. The method then quits without a dialog.
        var doc = _layerManager.SelectedSvg?.Formatter?.SvgDoc;

        if (doc == null)
            return;

        var missing = SvgFontAvailability.FindMissingFamilies(doc);

        // A document with no missing families shows nothing.
        if (missing.Count == 0)
            return;

        // Each family is quoted and joined, so missing Arial and Foo give "Arial", "Foo".
        var families = string.Join(", ", missing.Select(f => $"\"{f}\""));

        // The count picks the singular or plural wording of the warning about substitute fonts.
        MissingFontsDialog.Message = missing.Count == 1
            ? $"A fonte {families} usada neste arquivo não está instalada nesta máquina. A prévia e a gravação podem escolher uma fonte substituta diferente uma da outra, mudando o espaçamento ou o tamanho do texto na peça."
            : $"As fontes {families} usadas neste arquivo não estão instaladas nesta máquina. A prévia e a gravação podem escolher fontes substitutas diferentes entre si, mudando o espaçamento ou o tamanho do texto na peça.";

        MissingFontsDialog.Open();
    }

    public PopupDialogViewModel DxfImportDialog { get; }

    public PopupDialogViewModel PdfImportDialog { get; }

    public PopupDialogViewModel PdfPageDialog { get; }

    /// <summary>
    /// Called with a status text before a slow conversion starts. When it is unset, nothing is
    /// reported.
    /// </summary>
    public Action<string>? BusyReporter { get; set; }

    public PdfToSvgConverter? PdfConverter { get; set; }

    /// <summary>
    /// Returns the path the caller should load, or null when a DXF import fails. The PDF check runs
    /// before the DXF check.
    /// </summary>
    public async Task<string?> PrepareSvgSourceAsync(string path, bool keepLayers)
    {
        if (PdfImporter.IsPdf(path))
            return await PreparePdfSourceAsync(path);

        // A path that is neither PDF nor DXF is returned as given.
        if (!DxfImporter.IsDxf(path))
            return path;

        try
        {
            BusyReporter?.Invoke("Convertendo DXF...");

            // keepLayers is passed through to the converter unchanged.
            var imported = await DxfImporter.ConvertToTempSvgAsync(path, keepLayers);

            // Warnings do not stop the import: the dialog lists them one per line, and the
            // converted SVG path is still returned.
            if (imported.Warnings.Count > 0)
            {
                DxfImportDialog.Message = "O arquivo foi importado, mas o desenho pode estar incompleto.\n\n" + string.Join("\n", imported.Warnings);
                DxfImportDialog.Open();
            }

            return imported.SvgPath;
        }
        catch (DxfImportException ex)
        {
            // Only DxfImportException is caught here, so other exceptions reach the caller. The
            // null return tells the caller there is nothing to load.
            DxfImportDialog.Message = "Não foi possível importar o arquivo DXF.\n\n" + ex.Message;
            DxfImportDialog.Open();
            return null;
        }
    }
}

/*
 * Forwards a millimetre canvas height to the current editor and moves keyboard focus into the
 * inline text box, with or without selecting its text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceCanvas
{
    #region UpdateCanvasHeightMm
    private void UpdateCanvasHeightMm(double h)
    {
        // Does nothing when no editor is attached, and the height is passed on unchecked.
        var editor = Editor; if (editor != null) editor.CanvasHeightMm = h;
    }
    #endregion

    #region FocusAndSelectInlineTextEditor
    private void FocusAndSelectInlineTextEditor()
    {
        InlineTextEditor.Focus();
        // Selecting all text lets typing replace it.
        InlineTextEditor.SelectAll();
    }
    #endregion

    #region FocusInlineTextEditor
    private void FocusInlineTextEditor()
    {
        InlineTextEditor.Focus();
    }
    #endregion
}

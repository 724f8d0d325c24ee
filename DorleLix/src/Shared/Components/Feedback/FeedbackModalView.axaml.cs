/*
 * Gives each FeedbackViewModel set as the data context a delegate that copies text to the
 * clipboard of the window hosting this view.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorleLix.Modules.Shared.Components.Feedback;

public partial class FeedbackModalView : UserControl
{
    public FeedbackModalView()
    {
        InitializeComponent();

        // Quando o ViewModel for trocado, pluga o escritor do clipboard.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is FeedbackViewModel viewModel)
            {
                viewModel.ClipboardWriter = CopyToClipboardAsync;
            }
        };
    }

    private async Task CopyToClipboardAsync(string text)
    {
        // The clipboard comes from the hosting top-level, so if the view is not attached to a
        // window the copy is skipped without error.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
            return;
        await clipboard.SetTextAsync(text);
    }
}

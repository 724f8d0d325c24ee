/*
 * Checks the popup dialog end to end in a headless window. The view model is opened, the queued UI
 * work is run so the view shows it, and the visible text buttons are read in order. Executing the
 * first button's command must complete the awaited OpenAsync task with Sim and then hide the
 * dialog view.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Components.Dialog;
using Xunit;

namespace DorleLix.Tests.Cartesian;

/// <summary>The confirmation dialog the pages show (deleting an SD file, judging a machine test).</summary>
public class DialogViewTests
{
    [AvaloniaFact]
    public async Task A_dialog_shows_the_buttons_and_labels_it_asks_for_and_is_answered_through_them()
    {
        var dialog = new PopupDialogViewModel { Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao, YesLabel = "Passou" };
        var window = new Window { Content = new PopupDialogView { DataContext = dialog } };
        window.Show();
        var answer = dialog.OpenAsync();
        Dispatcher.UIThread.RunJobs();

        // Only visible buttons with string content are kept, so buttons for choices that weren't
        // asked for drop out; YesLabel takes the yes button's place as "Passou".
        var buttons = window.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible && b.Content is string).ToList();
        Assert.Equal(new[] { "Passou", "Não" }, buttons.Select(b => b.Content));
        buttons[0].Command!.Execute(null);
        Assert.Equal(PopupDialogResult.Sim, await answer);
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.GetVisualDescendants().OfType<PopupDialogView>().Single().IsVisible);
        window.Close();
    }
}

/*
 * Runs the tutorial view model through a first run. Settings come from a closure, saves are
 * counted and action keys are captured, so the test can check step navigation, action forwarding,
 * and that skipping marks the tutorial seen with exactly one save.
 */
using DorleLix.Modules.Shared.Features.Tutorial;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using Xunit;

namespace DorleLix.Tests.Workspace;

public class TutorialTests
{
    [Fact]
    public void Tutorial_starts_on_first_run_walks_its_steps_and_is_seen_once_skipped()
    {
        var settings = new SettingsManager.AppSettings { TutorialInicialVisto = false };
        int saves = 0;
        string? action = null;
        var tutorial = new TutorialViewModel(() => settings, () => saves++)
        {
            ActionHandler = key => { action = key; return Task.CompletedTask; }
        };

        Assert.True(tutorial.StartIfFirstRun());
        Assert.False(tutorial.CanGoBack);
        tutorial.NextCommand.Execute().Subscribe();
        Assert.Equal(1, tutorial.StepIndex);
        tutorial.BackCommand.Execute().Subscribe();
        Assert.Equal(0, tutorial.StepIndex);
        tutorial.RunActionCommand.Execute(TutorialActionKeys.CheckDriver).Subscribe();
        Assert.Equal(TutorialActionKeys.CheckDriver, action);

        tutorial.SkipCommand.Execute().Subscribe();
        Assert.False(tutorial.IsOpen);
        Assert.Equal((true, 1), (settings.TutorialInicialVisto, saves));
        // TutorialInicialVisto is now true, so a second start is refused.
        Assert.False(tutorial.StartIfFirstRun());
    }
}

/*
 * Checks that a Pulsa line card stays locked when no account is given: selecting it never reaches
 * the callback, while selecting the Flow card hands that option over.
 */
using DorleLix.Modules.Shared.Components.StartupChoiceSettings;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using Xunit;

namespace DorleLix.Tests.Start;

[Collection("Globals")]
public class StartupChoiceTests
{
    [Fact]
    public void A_Galvo_line_card_stays_locked_without_the_account_feature()
    {
        StartupChoiceOption applied = null;
        // The callback stores the option the view model applies, so applied stays null until a
        // selection goes through.
        using var choices = new StartupChoiceSettingsViewModel(option => applied = option, account: null);
        var pulsa = choices.Options.Single(o => o.Line == MachineLine.Pulsa);
        var flow = choices.Options.Single(o => o.Line == MachineLine.Flow);

        Assert.False(pulsa.IsAvailable);
        choices.SelectCommand.Execute(pulsa).Subscribe();
        Assert.Null(applied);

        choices.SelectCommand.Execute(flow).Subscribe();
        Assert.Same(flow, applied);
    }
}

using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using DorleLix.Modules.Shared.Services.Startup;
using Xunit;

namespace DorleLix.Tests.Start;

public class StartupLineGuardTests
{
    private static readonly FeatureSet Pulsa = FeatureSet.Of(MachineLines.PulsaFeature);

    [Theory]
    // The remembered Cartesian screen opens with no account features.
    [InlineData("Cartesiano", MachineLine.Flow, false, StartupLineAction.OpenSavedScreen)]
    // A Galvo line opens only when the account has it.
    [InlineData("Galvo", MachineLine.Pulsa, true, StartupLineAction.OpenSavedScreen)]
    [InlineData("Galvo", MachineLine.Pulsa, false, StartupLineAction.ChoiceScreen)]
    // Galvo without a Galvo line grants no Galvo model: the choice screen opens.
    [InlineData("Galvo", MachineLine.None, true, StartupLineAction.ChoiceScreen)]
    // "Ask" (or any other choice) always asks.
    [InlineData("Ask", MachineLine.Start, true, StartupLineAction.ChoiceScreen)]
    public void Remembered_screen_opens_only_for_a_known_module_and_an_allowed_line(
        string choice, MachineLine line, bool hasPulsa, StartupLineAction expected)
    {
        Assert.Equal(expected, StartupLineGuard.Decide(choice, line, hasPulsa ? Pulsa : FeatureSet.Empty));
    }
}

/*
 * Checks MachineLines, which maps models to galvo lines, opens lines by account features and
 * parses line names. Also checks GalvoUsbDiscoveryService, whose listed galvo models follow the
 * selected line and an internal-models switch.
 */
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.Core;

public class MachineLinesTests
{
    [Fact]
    public void Galvo_lines_open_only_with_their_account_feature()
    {
        // Start and Flow need no feature, while Pulsa and Ultra each need their own "linha-"
        // feature; feature names match regardless of case.
        Assert.True(MachineLines.IsAvailable(MachineLine.Start, FeatureSet.Empty));
        Assert.True(MachineLines.IsAvailable(MachineLine.Flow, FeatureSet.Empty));
        Assert.False(MachineLines.IsAvailable(MachineLine.Pulsa, FeatureSet.Empty));
        // Features for other lines do not open Ultra.
        Assert.False(MachineLines.IsAvailable(MachineLine.Ultra, FeatureSet.Of("linha-pulsa", "camera-galvo")));
        Assert.True(MachineLines.IsAvailable(MachineLine.Pulsa, FeatureSet.Of("linha-pulsa")));
        Assert.True(MachineLines.IsAvailable(MachineLine.Ultra, FeatureSet.Of("LINHA-ULTRA")));
    }

    [Fact]
    public void A_line_lists_only_its_models_and_no_line_lists_all()
    {
        // No line allows every model, while a line allows only its own models.
        Assert.True(MachineLines.AllowsModel(MachineLine.None, MachineModel.DueUltra));
        Assert.True(MachineLines.AllowsModel(MachineLine.Pulsa, MachineModel.LMW200));
        Assert.False(MachineLines.AllowsModel(MachineLine.Pulsa, MachineModel.DueUltra));
        Assert.Equal(MachineLine.Start, MachineLines.Of(MachineModel.RalneLinMini));
        // DueMax belongs to no line.
        Assert.Equal(MachineLine.None, MachineLines.Of(MachineModel.DueMax));
        Assert.Equal(MachineLine.Ultra, MachineLines.Parse("ultra"));
        // Names are parsed regardless of case, and an unknown name such as "Ask" gives None.
        Assert.Equal(MachineLine.None, MachineLines.Parse("Ask"));
    }

    [Fact]
    public async Task Galvo_search_lists_the_line_models_and_LMW200_only_when_allowed()
    {
        async Task<MachineModel[]> Found(bool internalModels, MachineLine line)
        {
            // Both switches are passed as delegates and read by the search.
            var search = new GalvoUsbDiscoveryService(() => internalModels, () => line);
            await search.Search();
            return search.AvailableMachines.Select(m => m.Model).ToArray();
        }

        // With no line, Pulsa and Ultra are listed, and LMW200 is hidden unless internal models
        // are allowed.
        Assert.Equal(new[] { MachineModel.DuePulsa, MachineModel.DueUltra }, await Found(false, MachineLine.None));
        Assert.Equal(new[] { MachineModel.DuePulsa }, await Found(false, MachineLine.Pulsa));
        Assert.Equal(new[] { MachineModel.DuePulsa, MachineModel.LMW200 }, await Found(true, MachineLine.Pulsa));
    }
}

/*
 * Checks MachineFeatures, a single instance that reads the connected controller and galvo profile
 * from the ISession given to Initialize. Controller and Session here are minimal implementations
 * whose properties the test sets directly. The features are read again on each access, so changes
 * to the session show up without initialising again.
 */
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.Core;

[Collection("Globals")]
public class MachineFeaturesTests
{
    private sealed class Controller(MachineModel model) : IMachineController
    {
        public string Name => model.ToString();
        public MachineModel Model => model;
        /// <summary>
        /// The checks below need only the model, so there is no connection or API.
        /// </summary>
        public IConnection Connection => null;
        public IFirmwareApi Api => null;
    }

    private sealed class Session : ISession
    {
        public IMachineController Controller { get; set; }
        public GalvoMachineProfile GalvoMachineProfile { get; set; }
    }

    [Fact]
    public void Features_follow_the_connected_machine_and_none_without_one()
    {
        var session = new Session();
        MachineFeatures.Initialize(session);
        var features = MachineFeatures.Instance;
        // Without a controller every feature reads false.
        Assert.False(features.SupportsUvLaserParameters || features.IsUv2Available || features.UsesPulseWidth);
        Assert.False(features.SupportsCrossHatch || features.DoorBlocksOnlyLaser);

        session.Controller = new Controller(MachineModel.DueUltra);
        Assert.True(features.SupportsUvLaserParameters && features.IsUv2Available && features.SupportsCrossHatch);

        // On DuePulsa, pulse width depends on the galvo profile: off by default, on with UV.
        session.Controller = new Controller(MachineModel.DuePulsa);
        Assert.False(features.UsesPulseWidth);
        session.GalvoMachineProfile = GalvoMachineProfile.UV;
        Assert.True(features.UsesPulseWidth);
        // Initialises again with an empty session so later tests do not see this controller.
        MachineFeatures.Initialize(new Session());
    }

    [Fact]
    public void Only_the_flow_2_lids_block_only_the_laser()
    {
        // Only the Flow 2 Pro lid blocks just the laser; other models and None do not.
        Assert.True(MachineFeatures.DoorBlocksOnlyLaserFor(MachineModel.DueFlow2Pro));
        Assert.False(MachineFeatures.DoorBlocksOnlyLaserFor(MachineModel.RalneLin));
        Assert.False(MachineFeatures.DoorBlocksOnlyLaserFor(MachineModel.None));
    }
}

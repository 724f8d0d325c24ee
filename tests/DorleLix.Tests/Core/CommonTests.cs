/*
 * Checks how Common reads board replies into machine models and firmware flags, and its name,
 * duration and path helpers.
 */
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.Core;

public class CommonTests
{
    /// <summary>
    /// The model name may appear in a VER line, a MSG line or a hostname field; a plain Grbl banner
    /// or an empty reply gives None.
    /// </summary>
    [Theory]
    [InlineData("[VER:1.1h.DueFlow2Pro:]\nok", MachineModel.DueFlow2Pro)]
    [InlineData("[MSG:Using machine: RalneLin Mini]", MachineModel.RalneLinMini)]
    [InlineData("FW version: 3.0 # hostname: due-flow-2-pro-ss", MachineModel.DueFlow2ProSS)]
    [InlineData("Grbl 1.1h ['$' for help]", MachineModel.None)]
    [InlineData("", MachineModel.None)]
    public void Model_is_read_from_the_name_a_board_reports(string reply, MachineModel expected)
    {
        Assert.Equal(expected, Common.DetectCartesianModel(reply));
    }

    [Fact]
    public void Firmware_checks_read_version_and_firmware_fields()
    {
        // V4.6.2 counts as outdated and V4.7 does not; a VER line with no version number is not
        // outdated.
        Assert.True(Common.IsOutdatedFirmware("[VER:1.1h.DueFlow V4.6.2:]"));
        Assert.False(Common.IsOutdatedFirmware("[VER:1.1h.DueFlow V4.7:]"));
        Assert.False(Common.IsOutdatedFirmware("[VER:1.1h.DueFlow:]"));

        // A "FW target: grbl" field marks the classic firmware; a TelraVik version field or an
        // empty reply does not.
        Assert.True(Common.IsClassicLandeVoFirmware("FW version: 2.1 # FW target: grbl"));
        Assert.False(Common.IsClassicLandeVoFirmware("FW version: 2.1 # TelraVik version: 5.0 #"));
        Assert.False(Common.IsClassicLandeVoFirmware(""));
    }

    [Fact]
    public void Names_durations_and_paths()
    {
        Assert.Equal("Due Flow 2 Pro", MachineModel.DueFlow2Pro.GetDescription());
        // Under an hour the format is mm:ss, from an hour on it is h:mm:ss: 125 s gives "02:05"
        // and 3605 s gives "1:00:05".
        Assert.Equal("02:05", Common.FormatMarkDuration(TimeSpan.FromSeconds(125)));
        Assert.Equal("1:00:05", Common.FormatMarkDuration(TimeSpan.FromSeconds(3605)));
        // Galvo and cartesian modes keep their temporary SVGs at different paths.
        Assert.NotEqual(Common.CaminhosDiretorios.SvgTempPorModo(MachineType.Galvo),
            Common.CaminhosDiretorios.SvgTempPorModo(MachineType.Cartesian));
        Assert.True(Directory.Exists(Common.CaminhosDiretorios.BaseAppData));
    }
}

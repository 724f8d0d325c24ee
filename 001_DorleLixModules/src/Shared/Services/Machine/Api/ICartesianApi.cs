namespace DorleLix.Modules.Shared.Services.Machine.Api;

/// <summary>
/// The Cartesian (GRBL) machine's commands.
/// </summary>
public interface ICartesianApi : IFirmwareApi
{
}

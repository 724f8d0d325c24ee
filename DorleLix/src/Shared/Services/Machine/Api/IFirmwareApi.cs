namespace DorleLix.Modules.Shared.Services.Machine.Api;

/// <summary>
/// The command set of a connected machine's firmware, held by its controller.
/// </summary>
public interface IFirmwareApi
{
}

using System.Threading.Tasks;
using DorleLix.Modules.Shared.Services.Machine.Api;
using GalvoGarritixDLL.Models;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// The Galvo machine's commands, as the conveyor uses them.
/// </summary>
public interface IGalvoApi : IFirmwareApi
{
    Task StartConveyorAsync();
    Task StopConveyorAsync();
    Task<ConveyorStatusResponse> GetConveyorStatusAsync();
    Task SetConveyorSpeedAsync(int speedHz);
}

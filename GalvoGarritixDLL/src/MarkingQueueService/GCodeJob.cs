/*
 * Queue job for a G-code file: sending it first applies any machine parameters through the base
 * class, then sets the controller's G-code path to this file.
 */
using System.Threading.Tasks;
using GalvoGarritixDLL.Models;

namespace GalvoGarritixDLL.MarkingQueueService
{
    internal class GCodeJob : MarkingJobAbstract
    {
        public GCodeJob(string filePath, MachineParameters? machineParameters = null)
        {
            FilePath = filePath;
            Parameters = machineParameters;

        }

        public override async Task SendAsync(GalvoApiService service)
        {
            await base.SendAsync(service);
            await service.SetGCodePath(FilePath);
        }
    }
}

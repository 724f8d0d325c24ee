using System.Threading.Tasks;
using GalvoGarritixDLL.Models;

namespace GalvoGarritixDLL.MarkingQueueService
{
    internal class SvgJob : MarkingJobAbstract
    {
        public SvgJob(string filePath, MachineParameters? machineParameters = null)
        {
            FilePath = filePath;
            Parameters = machineParameters;
        }

        public override async Task SendAsync(GalvoApiService service)
        {
            // The backend converts the SVG into the G-code it marks next.
            await base.SendAsync(service);
            await service.SetSvgPath(FilePath);
        }
    }
}

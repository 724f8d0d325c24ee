using System;
using System.Threading.Tasks;
using GalvoGarritixDLL.Models;

namespace GalvoGarritixDLL.MarkingQueueService
{
    /// <summary>
    /// A file waiting in (or taken from) the marking queue. SendAsync hands the job to the backend
    /// before the mark is started.
    /// </summary>
    public interface IMarkingJob
    {
        Guid Id { get; }
        DateTime CreatedAt { get; }
        string FilePath { get; }
        string FileName { get; }
        string? DataPath { get; }
        MachineParameters? Parameters { get; }

        Task SendAsync(GalvoApiService service);
    }
}

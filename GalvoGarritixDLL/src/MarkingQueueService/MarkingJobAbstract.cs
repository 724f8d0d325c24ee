/*
 * Shared base for marking jobs: each one gets a new Id and UTC creation time, and its send step
 * pushes the optional machine parameters to the service before a subclass adds its own calls.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalvoGarritixDLL.Models;
using Newtonsoft.Json;

namespace GalvoGarritixDLL.MarkingQueueService
{
    internal abstract class MarkingJobAbstract : IMarkingJob
    {
        /// <summary>
        /// [JsonProperty] lets Json.NET set these private setters, so deserializing a job keeps its
        /// serialized Id and CreatedAt instead of the fresh defaults.
        /// </summary>
        [JsonProperty] public Guid Id { get; private set; } = Guid.NewGuid();
        [JsonProperty] public DateTime CreatedAt { get; private set; } = DateTime.UtcNow;
        public string FilePath { get; set; }
        public string FileName => Path.GetFileName(FilePath);
        public string? DataPath { get; set; }
        public MachineParameters? Parameters { get; set; }

        public virtual async Task SendAsync(GalvoApiService service)
        {
            // When Parameters is null, no parameter call reaches the service.
            if (Parameters != null)
            {
                await service.SetParameters(Parameters);
            }
        }
    }
}

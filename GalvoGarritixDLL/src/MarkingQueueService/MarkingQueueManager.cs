using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GalvoGarritixDLL.MarkingQueueService
{
    /// <summary>
    /// Jobs waiting to be marked, in the order they were added, and the jobs already taken by
    /// Next. Both lists are saved to and loaded from one JSON file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class MarkingQueueManager
    {
        public enum AddJobResult
        {
            Success,
            QueueFull,
            AlreadyExists,
            NullJob
        }

        private static readonly Type[] JobTypes = { typeof(GCodeJob), typeof(SvgJob), typeof(SvgWithXmlDataJob) };

        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new JobTypesBinder(),
            Formatting = Formatting.Indented,
        };

        [JsonProperty("queue")]
        private List<IMarkingJob> _jobs = new();

        [JsonProperty("marked")]
        private List<IMarkingJob> _markedJobs = new();

        public int Limit { get; } = 1000;
        public bool IsFull => _jobs.Count >= Limit;
        public bool IsEmpty => _jobs.Count == 0;

        public AddJobResult TryAdd(IMarkingJob? job)
        {
            if (job == null)
                return AddJobResult.NullJob;
            if (IsFull)
                return AddJobResult.QueueFull;
            // The same file may be queued again only after it left the queue.
            if (_jobs.Any(j => j.FilePath == job.FilePath))
                return AddJobResult.AlreadyExists;

            _jobs.Add(job);
            return AddJobResult.Success;
        }

        /// <summary>
        /// Takes the oldest job off the queue and records it as marked; null when the queue is empty.
        /// </summary>
        public IMarkingJob? Next()
        {
            if (IsEmpty)
                return null;

            var job = _jobs[0];
            _jobs.RemoveAt(0);
            _markedJobs.Add(job);
            return job;
        }

        public void Remove(Guid id) => _jobs.RemoveAll(j => j.Id == id);
        public void Clear() => _jobs.Clear();
        public void ClearMarkedFiles() => _markedJobs.Clear();
        public IEnumerable<IMarkingJob> List() => _jobs.ToList();
        public IEnumerable<IMarkingJob> ListMarkedFiles() => _markedJobs.ToList();

        public void SaveJson(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, JsonSettings));
        }

        /// <summary>
        /// A missing file gives an empty manager; an unreadable one throws.
        /// </summary>
        public static MarkingQueueManager LoadJson(string path)
        {
            if (!File.Exists(path))
                return new MarkingQueueManager();

            return JsonConvert.DeserializeObject<MarkingQueueManager>(File.ReadAllText(path), JsonSettings)
                   ?? new MarkingQueueManager();
        }

        /// <summary>
        /// Only the job classes above may be named in the file.
        /// </summary>
        private class JobTypesBinder : ISerializationBinder
        {
            public Type BindToType(string? assemblyName, string typeName) =>
                JobTypes.FirstOrDefault(t => t.FullName == typeName)
                ?? throw new JsonSerializationException($"Unknown marking job type: {typeName}");

            public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
            {
                assemblyName = null;
                typeName = serializedType.FullName;
            }
        }
    }
}

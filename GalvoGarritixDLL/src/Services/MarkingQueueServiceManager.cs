/*
 * Holds a marking queue with file-based history, chooses the job type from the file extension, and
 * sends queued jobs to the laser service. Jobs enter through AddFileToMark, and MarkNext takes
 * one, pushes its parameters and file, then starts marking. LoadHistoryJson replaces the whole
 * queue object, which drops any jobs added before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GalvoGarritixDLL.MarkingQueueService;
using GalvoGarritixDLL.Models;
using GalvoGarritixDLL.Services;
using GalvoGarritixDLL.Utils;

namespace GalvoGarritixDLL.Services
{
    internal class MarkingQueueServiceManager
    {
        private readonly string _filePath = Common.FilePaths.HistoryJson;
        private MarkingQueueManager _queueManager = new MarkingQueueManager();
        /// <summary>
        /// Only makes sure the base temp folder exists; no history is read here.
        /// </summary>
        internal MarkingQueueServiceManager()
        {
            Common.CreateDirectoryIfItDoesNotExist(Common.DirectoryPaths.BaseTemp);
        }
        public void SaveHistoryJson()
        {
            _queueManager.SaveJson(_filePath);
        }
        public void LoadHistoryJson()
        {
            // Replaces rather than merges: jobs held in memory before this call are lost.
            _queueManager = MarkingQueueManager.LoadJson(_filePath);
        }
        public void Remove(Guid id)
        {
            _queueManager.Remove(id);
        }
        public void ClearFilesToMark()
        {
            _queueManager.Clear();
        }
        public void ClearMarkedFiles()
        {
            _queueManager.ClearMarkedFiles();
        }
        public IEnumerable<IMarkingJob> ListFilesToMark()
        {
            return _queueManager.List();
        }
        public IEnumerable<IMarkingJob> ListMarkedFiles()
        {
            return _queueManager.ListMarkedFiles();
        }
        public bool IsFilesToMarkQueueFull()
        {
            return _queueManager.IsFull;
        }
        public bool IsFilesToMarkQueueEmpty()
        {
            return _queueManager.IsEmpty;
        }

        public int QueueLimit()
        {
            return _queueManager.Limit;
        }

        public void AddFileToMark(string filePath, string dataPath = "", MachineParameters machineParameters = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));

            // The extension is lowercased, so "Part.SVG" gives ".svg" and becomes an SVG job.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            IMarkingJob job;

            // Both .gcode and .g become a GCodeJob, and any dataPath passed with them is ignored.
            if (ext == ".gcode" || ext == ".g")
            {
                job = new GCodeJob(filePath, machineParameters);
            }
            else if (ext == ".svg")
            {
                // A blank or whitespace dataPath makes a plain SvgJob; otherwise the SVG is paired
                // with its data file. The default "" therefore means a plain SVG.
                if (string.IsNullOrWhiteSpace(dataPath))
                    job = new SvgJob(filePath, machineParameters);
                else
                    job = new SvgWithXmlDataJob(filePath, dataPath, machineParameters);
            }
            else
            {
                // Any other extension, or none at all, throws before the queue is touched.
                throw new NotSupportedException($"Unsupported file extension: {ext}");
            }

            // Every result other than Success becomes an InvalidOperationException, so callers
            // only learn of a failed add by catching it.
            switch (_queueManager.TryAdd(job))
            {
                case MarkingQueueManager.AddJobResult.QueueFull:
                    throw new InvalidOperationException("The marking queue is full. Remove a job before adding a new one.");
                case MarkingQueueManager.AddJobResult.AlreadyExists:
                    throw new InvalidOperationException("This file is already in the marking queue.");
                case MarkingQueueManager.AddJobResult.NullJob:
                    throw new InvalidOperationException("A job could not be created and added to the queue.");
                case MarkingQueueManager.AddJobResult.Success:
                    break;
                default:
                    throw new InvalidOperationException("Unexpected error while adding the job to the queue.");
            }
        }

        public async Task<bool> MarkNext(GalvoApiService service)
        {
            // A null job means nothing is queued; then no call reaches the service and the method
            // returns false.
            var job = _queueManager.Next();
            if (job == null)
                return false;

            // Parameters and file path go out before ExecuteMark, so the mark runs with this job's
            // settings. An exception from either call skips the mark.
            await job.SendAsync(service);
            await service.ExecuteMark();
            return true;
        }
    }
}

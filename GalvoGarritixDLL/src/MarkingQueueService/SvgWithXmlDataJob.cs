using GalvoGarritixDLL.Models;

namespace GalvoGarritixDLL.MarkingQueueService
{
    /// <summary>
    /// An SVG paired with its XML data file; the SVG is sent the same way as a plain SvgJob.
    /// </summary>
    internal class SvgWithXmlDataJob : SvgJob
    {
        public SvgWithXmlDataJob(string filePath, string dataPath, MachineParameters? machineParameters = null)
            : base(filePath, machineParameters)
        {
            DataPath = dataPath;
        }
    }
}

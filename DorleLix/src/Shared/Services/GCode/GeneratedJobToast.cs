/*
 * Builds the success message for a generated job. A blank fileName falls back to the temp G-code
 * path's file name, so a temp path ending in job.g yields "job.g".
 */
using System.Globalization;
using System.IO;

namespace DorleLix.Modules.Shared.Services.GCode;

internal static class GeneratedJobToast
{
    public static string Message(string fileName, string tempGcodePath)
    {
        var effectiveFileName = string.IsNullOrWhiteSpace(fileName)
            ? Path.GetFileName(tempGcodePath)
            : fileName;

        return string.Format(
            CultureInfo.CurrentCulture,
            "Trabalho gerado com sucesso: {0}",
            effectiveFileName);
    }
}

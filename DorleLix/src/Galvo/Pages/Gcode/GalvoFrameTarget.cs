using System.Security.Cryptography;

namespace DorleLix.Modules.Galvo.Pages.Gcode;

/// <summary>
/// A file path together with the SHA-256 fingerprint of its content.
/// </summary>
internal readonly record struct GalvoFrameTarget(
    string Path,
    string Fingerprint)
{
    /// <summary>
    /// Builds a target from an existing file.
    /// </summary>
    public static GalvoFrameTarget? FromFile(string path)
    {
        // A missing or empty path yields null rather than an exception, as do the read failures
        // caught below.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            using FileStream stream = File.OpenRead(path);
            // The 32-byte digest becomes 64 hex characters, so identical content always gives an
            // identical fingerprint.
            string hash = Convert.ToHexString(SHA256.HashData(stream));

            return new GalvoFrameTarget(path, hash);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

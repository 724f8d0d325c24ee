using System.IO;
using Avalonia.Media.Imaging;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// Conversions of the images the camera module hands over as encoded bytes (PNG/JPEG).
/// </summary>
public static class Camera
{
    /// <summary>Decodes an encoded image; null when there are no bytes or they are not an image.</summary>
    public static Bitmap? ConvertBytesToBitmap(this byte[]? bytes)
    {
        if (bytes is not { Length: > 0 })
            return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }
}

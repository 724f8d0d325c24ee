using Avalonia.Media.Imaging;

namespace DorleLix.Modules.Shared.Utils;

public static class Camera
{
    /// <summary>Decodes an encoded image (PNG/JPEG) into a bitmap.</summary>
    public static Bitmap ConvertBytesToBitmap(this byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        return new Bitmap(stream);
    }
}

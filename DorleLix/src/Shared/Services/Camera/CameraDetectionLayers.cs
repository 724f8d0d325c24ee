using System;
using System.Buffers.Binary;
using Avalonia.Media.Imaging;

namespace DorleLix.Modules.Shared.Services.Camera;

/// <summary>
/// Mantém Background e Contornos separados para a UI montar cada canvas de forma independente.
/// </summary>
public sealed record CameraDetectionLayers(
    Bitmap? Camera,
    Bitmap? Contours)
{
    private const int HeaderSize = 4;

    /// <summary>
    /// Pacote recebido: [0..3] big-endian tamanho da imagem do fundo, a imagem do fundo, e o
    /// restante é a imagem dos contornos. Retorna false se o pacote não pode ser interpretado.
    /// </summary>
    public static bool TrySplit(byte[]? packed, out byte[] cameraImage, out byte[] contourImage)
    {
        cameraImage = Array.Empty<byte>();
        contourImage = Array.Empty<byte>();

        // A packet needs the 4-byte header plus at least one more byte.
        if (packed == null || packed.Length <= HeaderSize)
            return false;

        var cameraLength = BinaryPrimitives.ReadInt32BigEndian(packed);
        // Example: a 1004-byte packet with header 600 leaves 400 bytes for the contours. A header
        // larger than the data makes this negative, and the packet is rejected below.
        var contoursLength = packed.Length - HeaderSize - cameraLength;

        // Both images must be non-empty. On false, both outputs stay empty arrays.
        if (cameraLength <= 0 || contoursLength <= 0)
            return false;

        cameraImage = new byte[cameraLength];
        contourImage = new byte[contoursLength];

        Buffer.BlockCopy(packed, HeaderSize, cameraImage, 0, cameraLength);
        Buffer.BlockCopy(packed, HeaderSize + cameraLength, contourImage, 0, contoursLength);
        return true;
    }
}

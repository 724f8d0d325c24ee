using System;
using System.Globalization;
using System.IO;
using System.Text;
using DorleLix.Modules.Shared.Utils;
using SkiaSharp;
using Svg.Model.Drawables;
using Svg.Skia;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter
{
    /// <summary>
    /// Gera o bloco de cabeçalho DUE embutindo o preview monocromático 1-bpp da peça.
    /// </summary>
    public static class GCodeThumbnailGenerator
    {
        /// <summary>
        /// 96x72 at 1 bit per pixel gives 12 bytes per row and 864 bytes. In Base64 that is 1152
        /// characters, written as 15 comment lines of 76 plus one of 12.
        /// </summary>
        private const int ThumbWidth = 96, ThumbHeight = 72;
        private const int Base64LineLength = 76;
        /// <summary>
        /// SVG user units are taken at 96 per inch, so a bounds 100 units wide becomes 26.458 mm.
        /// </summary>
        private const float PixelsPerInch = 96f, MmPerInch = 25.4f;
        private const int Supersample = 4;

        // Limiar de cinza abaixo do qual o pixel conta como preto no preview.
        private const byte LimiarPreto = 235;

        /// <summary>
        /// Insere o bloco de cabeçalho logo após a primeira linha do G-Code; sem preview, devolve o G-Code original.
        /// </summary>
        public static string InjectIntoGcode(string gcode, string svgPath)
        {
            string? headerBlock = TryGenerateHeaderBlock(svgPath);
            if (headerBlock == null) return gcode;

            // The block goes after the first line, so that line stays at the top of the file.
            // Without a newline the block is appended at the end.
            int firstNewLine = gcode.IndexOf('\n');
            int insertAt = firstNewLine >= 0 ? firstNewLine + 1 : gcode.Length;
            return gcode.Insert(insertAt, headerBlock);
        }

        /// <summary>
        /// Gera o comentário G-Code completo (de ';DUE_FILE_FORMAT:1' até ';DUE_HEADER_END')
        /// para o SVG informado, ou null se o preview não puder ser gerado.
        /// </summary>
        public static string? TryGenerateHeaderBlock(string svgPath)
        {
            try
            {
                if (string.IsNullOrEmpty(svgPath) || !File.Exists(svgPath)) return null;

                using var svg = new SKSvg();
                svg.Load(svgPath);
                var picture = svg.Picture;
                if (picture == null) return null;

                // Bounds visíveis do conteúdo em coordenadas SVG.
                if (svg.Drawable is not DrawableBase drawable) return null;
                var sourceBounds = SvgLayerRasterizer.ComputeVisualBounds(drawable);
                if (!sourceBounds.HasValue || sourceBounds.Value.Width <= 0 || sourceBounds.Value.Height <= 0)
                    return null;
                var bounds = sourceBounds.Value;

                // Canvas supersampled 4x da área 96x72 final, fundo branco. O bounds visível é
                // encaixado no canvas preservando a proporção e centralizado no resto.
                const int hiWidth = ThumbWidth * Supersample;
                const int hiHeight = ThumbHeight * Supersample;
                // Example: bounds of 200x100 give scale min(384/200, 288/100) = 1.92. That is a
                // 384x192 fit with offsetY = 48, so the drawing is centred vertically.
                float scale = Math.Min(hiWidth / bounds.Width, hiHeight / bounds.Height);
                float fitW = bounds.Width * scale;
                float fitH = bounds.Height * scale;
                float offsetX = (hiWidth - fitW) / 2f;
                float offsetY = (hiHeight - fitH) / 2f;

                var info = new SKImageInfo(hiWidth, hiHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
                using var hiBitmap = new SKBitmap(info);
                using (var canvas = new SKCanvas(hiBitmap))
                {
                    canvas.Clear(SKColors.White);
                    // Canvas transforms apply to drawn points in reverse order. The bounds corner
                    // moves to the origin, is scaled, then shifted into the centred slot.
                    canvas.Translate(offsetX, offsetY);
                    canvas.Scale(scale);
                    canvas.Translate(-bounds.Left, -bounds.Top);
                    canvas.DrawPicture(picture);
                }

                // This always returns an array, so the block is built whenever rendering reached
                // this point.
                byte[]? monoBytes = RenderParaMonocromo1bpp(hiBitmap);

                // A medida em mm usa o tamanho do bounds visível, convertido de 96 px por polegada.
                float jobWidthMm = bounds.Width * MmPerInch / PixelsPerInch;
                float jobHeightMm = bounds.Height * MmPerInch / PixelsPerInch;

                return BuildHeaderBlock(monoBytes, jobWidthMm, jobHeightMm);
            }
            catch (Exception)
            {
                // Thumbnail nunca deve impedir o G-Code principal de chegar à máquina.
                return null;
            }
        }

        /// <summary>
        /// Monocromatiza (limiar 235) e empacota em 1bpp: o pixel com x % 8 == 0 fica no bit
        /// mais significativo do byte. Total de bytes = 96 * 72 / 8 = 864.
        /// </summary>
        private static byte[] RenderParaMonocromo1bpp(SKBitmap bitmapAltaResolucao)
        {
            // Cada célula do preview corresponde a um bloco de 4x4 pixels da imagem ampliada;
            // a célula fica preta se qualquer pixel do bloco, com alpha composto sobre branco,
            // ficar abaixo do limiar.
            int bytesPorLinha = ThumbWidth / 8;
            byte[] mono = new byte[bytesPorLinha * ThumbHeight];

            for (int y = 0; y < ThumbHeight; y++)
            {
                for (int x = 0; x < ThumbWidth; x++)
                {
                    bool pretoNoBloco = false;
                    for (int bloquey = 0; bloquey < Supersample && !pretoNoBloco; bloquey++)
                    {
                        for (int bloquex = 0; bloquex < Supersample; bloquex++)
                        {
                            SKColor pixel = bitmapAltaResolucao.GetPixel(x * Supersample + bloquex, y * Supersample + bloquey);
                            double grayscale = 0.299 * pixel.Red + 0.587 * pixel.Green + 0.114 * pixel.Blue;
                            // Alpha is composited over white, so a fully transparent pixel counts
                            // as 255 and never turns black.
                            double premultiplicado = grayscale * (pixel.Alpha / 255.0) + 255.0 * (1 - pixel.Alpha / 255.0);
                            // The break leaves only the inner loop; the outer loop's condition
                            // skips the rest of the 4x4 block.
                            if (premultiplicado < LimiarPreto) { pretoNoBloco = true; break; }
                        }
                    }
                    if (!pretoNoBloco) continue;

                    // Rows are stored top to bottom, most significant bit first. x = 13 goes to
                    // byte y*12 + 1, bit 2. A set bit means black.
                    int byteIndex = y * bytesPorLinha + (x / 8);
                    int bitIndex = 7 - (x % 8);
                    mono[byteIndex] |= (byte)(1 << bitIndex);
                }
            }

            return mono;
        }

        private static string BuildHeaderBlock(byte[] monoBytes, float jobWidthMm, float jobHeightMm)
        {
            string base64 = Convert.ToBase64String(monoBytes);

            var sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;

            // Every line starts with ';' so G-code readers treat the block as comments. Invariant
            // culture keeps "." in the mm values even after the thread culture has been changed
            // elsewhere in the converter.
            sb.Append(";DUE_FILE_FORMAT:1\r\n");
            sb.Append(";DUE_RENDER_MODE:FILL\r\n");
            sb.Append(";DUE_FILL_COLOR:#000000\r\n");
            sb.Append(";DUE_STROKE_COLOR:NONE\r\n");

            sb.Append(";DUE_THUMBNAIL_FORMAT:MONO1\r\n");
            sb.Append(string.Format(ci, ";DUE_THUMBNAIL_WIDTH:{0}\r\n", ThumbWidth));
            sb.Append(string.Format(ci, ";DUE_THUMBNAIL_HEIGHT:{0}\r\n", ThumbHeight));
            sb.Append(string.Format(ci, ";DUE_JOB_WIDTH_MM:{0:0.000}\r\n", jobWidthMm));
            sb.Append(string.Format(ci, ";DUE_JOB_HEIGHT_MM:{0:0.000}\r\n", jobHeightMm));

            // The byte count and the CRC cover the raw 1bpp bytes, not the Base64 text.
            sb.Append(string.Format(ci, ";DUE_THUMBNAIL_BYTES:{0}\r\n", monoBytes.Length));
            sb.Append(string.Format(ci, ";DUE_THUMBNAIL_CRC32:{0:X8}\r\n", Crc32.Compute(monoBytes)));
            sb.Append(";DUE_THUMBNAIL_BEGIN\r\n");

            for (int i = 0; i < base64.Length; i += Base64LineLength)
            {
                // The last chunk may be shorter than 76 characters.
                int len = Math.Min(Base64LineLength, base64.Length - i);
                sb.Append(';').Append(base64, i, len).Append("\r\n");
            }

            sb.Append(";DUE_THUMBNAIL_END\r\n");
            sb.Append(";DUE_HEADER_END\r\n");
            return sb.ToString();
        }

        private static class Crc32
        {
            // Polinomial IEEE 802.3/zlib (0xEDB88320 reflected, init 0xFFFFFFFF, inversão final).
            private static readonly uint[] Table = BuildTable();

            private static uint[] BuildTable()
            {
                var table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : (c >> 1);
                    table[i] = c;
                }

                return table;
            }

            /// <summary>
            /// In this table-driven reflected CRC, the low byte of the running value XORed with the
            /// input byte selects the table entry. An empty array returns 0.
            /// </summary>
            public static uint Compute(byte[] data)
            {
                uint c = 0xFFFFFFFFU;
                foreach (byte b in data)
                    c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
                return c ^ 0xFFFFFFFFU;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>
/// Converte uma imagem do usuário para o PNG que o plugin recebe (a
/// especificação diz: "o TelraVik passa o caminho de um PNG").
///
/// <para>
/// A conversão assume o que vem de fora é dado não confiável:
/// </para>
/// <list type="bullet">
///   <item><description>As dimensões vêm do cabeçalho e não são confiadas: antes da decodificação
///   há um teto em pixels (uma PNG de 65535×65535 pesa pouco no disco e 16GB
///   na decodificação).</description></item>
///   <item><description>A cor é normalizada: o plugin sempre recebe RGBA 8 bits.</description></item>
///   <item><description>A orientação EXIF é aplicada (foto de celular deitada continua deitada) e
///   o tamanho para o alvo é pedido ao decodificador.</description></item>
/// </list>
/// </summary>
public static class PluginImageConverter
{
	/// <summary>
	/// Alvo padrão (~16 MP): uma imagem de 4320×3240 (13,996 MP) sai intacta.
	/// </summary>
	public const long MaximoDePixels = 16_000_000;

	/// <summary>
	/// Maior lado (em pixels) da imagem entregue ao plugin.
	/// </summary>
	public const int MaximoDoLado = 8192;

	/// <summary>
	/// Hard cap on header pixel count, checked before anything is decoded and separate from
	/// maximoDePixels. A file over this limit is refused instead of shrunk.
	/// </summary>
	private const long LimiteParaAbrir = 100_000_000; // 100 MP

	/// <summary>
	/// OrdinalIgnoreCase lets ".JPG" match. Path.GetExtension keeps the dot, so the entries need it
	/// too.
	/// </summary>
	private static readonly HashSet<string> Extensoes = new(StringComparer.OrdinalIgnoreCase)
	{
		".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".webp", ".bmp", ".gif", ".ico"
	};

	/// <summary>
	/// Indica, pela extensão, se o caminho aponta para um tipo de imagem que o
	/// conversor aceita (PNG, JPEG, WebP, BMP, GIF, ICO).
	/// </summary>
	public static bool EhImagem(string caminho) =>
		Extensoes.Contains(Path.GetExtension(caminho));

	/// <summary>
	/// Decodifica, orienta, limita e reencoda a imagem como
	/// <c>{nomeDoArquivo}.png</c> dentro de <paramref name="pastaDestino"/>.
	/// Lança <see cref="PluginImageException"/> quando a imagem não pode ser
	/// preparada.
	/// </summary>
	public static string Converter(
		string origem,
		string pastaDestino,
		string nomeDoArquivo = "imagem",
		long maximoDePixels = MaximoDePixels,
		int maximoDoLado = MaximoDoLado)
	{
		using var codec = SKCodec.Create(origem)
			?? throw new PluginImageException(
				"Não foi possível abrir a imagem. Use PNG, JPEG, WebP, BMP ou GIF.");

		var info = codec.Info;
		if (info.Width <= 0 || info.Height <= 0)
			throw new PluginImageException("A imagem está vazia ou corrompida.");

		// The product is cast to long so that two large int sides cannot overflow before the
		// comparison.
		if ((long)info.Width * info.Height > LimiteParaAbrir)
			throw new PluginImageException(
				"A imagem é grande demais para abrir (mais de 100 megapixels). Reduza-a antes de usar.");

		var orientacao = codec.EncodedOrigin;
		var transposta = orientacao is SKEncodedOrigin.LeftTop
			or SKEncodedOrigin.RightTop
			or SKEncodedOrigin.RightBottom
			or SKEncodedOrigin.LeftBottom;

		// For the four 90° orientations the sides are swapped, so the limits apply to the image as
		// it is displayed, not as it is stored.
		var originalW = transposta ? info.Height : info.Width;
		var originalH = transposta ? info.Width : info.Height;

		// Reduz para caber pelos dois caminhos: pixels E maior lado. Só
		// reduz; o alvo nunca aumenta a imagem.
		var escala = Math.Min(1.0, Math.Min(
			Math.Sqrt(maximoDePixels / ((double)originalW * originalH)),
			(double)maximoDoLado / Math.Max(originalW, originalH)));

		// Example: 8000×6000 (48 MP) gives scale sqrt(16/48) ≈ 0.577, below the side ratio
		// 8192/8000, so the output is 4618×3464. Max(1, …) keeps a thin image from reaching zero.
		var finalW = Math.Max(1, (int)Math.Floor(originalW * escala));
		var finalH = Math.Max(1, (int)Math.Floor(originalH * escala));

		// The decoder may return a size other than the requested one. Orientar redraws to
		// finalW×finalH in any case.
		var decodificado = escala < 1
			? codec.GetScaledDimensions((float)escala)
			: info.Size;
		// If the scaled size would be empty, decode at full size instead.
		if (decodificado.Width < 1 || decodificado.Height < 1)
			decodificado = info.Size;

		// RGBA 8 bits, alpha premultiplicado: o formato que o plugin recebe.
		var alvo = new SKImageInfo(
			decodificado.Width, decodificado.Height, SKColorType.Rgba8888, SKAlphaType.Premul);

		using var decodido = new SKBitmap(alvo);
		// alvo must be the bitmap's own info, because GetPixels writes straight into its buffer.
		var resultado = codec.GetPixels(alvo, decodido.GetPixels());

		// Entrada incompleta é aceita; qualquer outro erro de decodificação
		// recusa a imagem.
		if (resultado is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
			throw new PluginImageException("A imagem está corrompida ou incompleta.");

		using var orientado = Orientar(decodido, orientacao, finalW, finalH);

		Directory.CreateDirectory(pastaDestino);

		// Sempre PNG, com qualidade máxima.
		var destino = Path.Combine(pastaDestino, $"{nomeDoArquivo}.png");

		using var image = SKImage.FromBitmap(orientado);
		using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
		// File.Create truncates an existing file with the same name.
		using var stream = File.Create(destino);
		if (data is null)
			throw new PluginImageException("Não foi possível preparar a imagem para o plugin.");

		data.SaveTo(stream);

		return destino;
	}

	/// <summary>
	/// Desenha a imagem já com a orientação EXIF aplicada, no tamanho alvo,
	/// num bitmap novo.
	/// </summary>
	private static SKBitmap Orientar(
		SKBitmap origem, SKEncodedOrigin orientacao, int finalW, int finalH)
	{
		// These are the sizes of the decoded bitmap, which can differ from both the header and the
		// final size.
		var w = origem.Width;
		var h = origem.Height;
		var transposta = orientacao is SKEncodedOrigin.LeftTop
			or SKEncodedOrigin.RightTop
			or SKEncodedOrigin.RightBottom
			or SKEncodedOrigin.LeftBottom;

		var ladoBitmapX = transposta ? h : w;
		var ladoBitmapY = transposta ? w : h;

		// Returns a copy so the caller can dispose both bitmaps independently.
		if (orientacao == SKEncodedOrigin.TopLeft &&
			ladoBitmapX == finalW && ladoBitmapY == finalH)
			return origem.Copy();

		// Maps bitmap coordinates into the oriented frame. The w/h offsets keep the result in
		// positive coordinates. For example, TopRight gives x' = w − x.
		var (a, b, c, d, e, f) = orientacao switch
		{
			SKEncodedOrigin.TopRight => (-1f, 0f, (float)w, 0f, 1f, 0f),
			SKEncodedOrigin.BottomRight => (-1f, 0f, (float)w, 0f, -1f, (float)h),
			SKEncodedOrigin.BottomLeft => (1f, 0f, 0f, 0f, -1f, (float)h),
			SKEncodedOrigin.LeftTop => (0f, 1f, 0f, 1f, 0f, 0f),
			SKEncodedOrigin.RightTop => (0f, -1f, (float)h, 1f, 0f, 0f),
			SKEncodedOrigin.RightBottom => (0f, -1f, (float)h, -1f, 0f, (float)w),
			SKEncodedOrigin.LeftBottom => (0f, 1f, 0f, -1f, 0f, (float)w),
			_ => (1f, 0f, 0f, 0f, 1f, 0f)
		};

		var matriz = new SKMatrix(a, b, c, d, e, f, 0, 0, 1);

		var destino = new SKBitmap(new SKImageInfo(
			finalW, finalH, SKColorType.Rgba8888, SKAlphaType.Premul));

		using var canvas = new SKCanvas(destino);
		// Any pixel the scaled drawing does not reach stays transparent.
		canvas.Clear(SKColors.Transparent);

		// A escala leva o bitmap orientado ao tamanho final e a matriz aplica
		// a orientação, na mesma passada.
		canvas.Scale((float)finalW / ladoBitmapX, (float)finalH / ladoBitmapY);
		// Concat comes after Scale, so each point is oriented first and then scaled.
		canvas.Concat(ref matriz);

		using var paint = new SKPaint
		{
			FilterQuality = SKFilterQuality.High,
			IsAntialias = true
		};

		canvas.DrawBitmap(origem, 0, 0, paint);
		return destino;
	}
}

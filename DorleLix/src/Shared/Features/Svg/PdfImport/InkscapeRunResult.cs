namespace DorleLix.Modules.Shared.Features.Svg.PdfImport;

/// <summary>Everything Inkscape said and how it ended.</summary>
public sealed record InkscapeRunResult(int ExitCode, string Output);

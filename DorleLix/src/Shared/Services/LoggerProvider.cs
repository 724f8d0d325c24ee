using Serilog;

namespace DorleLix.Modules.Shared.Services;

/// <summary>
/// Loggers per area over Serilog's shared logger, tagged with the area name.
/// </summary>
public static class LoggerProvider
{
    public static ILogger GetConnectionLogger() => Log.ForContext("Area", "Conexao");

    public static ILogger GetSvgLogger() => Log.ForContext("Area", "Svg");
}

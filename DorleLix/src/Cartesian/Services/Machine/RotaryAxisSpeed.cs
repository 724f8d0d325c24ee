using static DorleLix.Modules.Shared.Utils.Globals;

namespace DorleLix.Modules.Cartesian.Services.Machine;

/// <summary>
/// Resolve a velocidade configurada do eixo rotativo,
/// com clamp defensivo no consumo.
/// </summary>
public static class RotaryAxisSpeed
{
    public const int DefaultMmPerMinute = 5000;
    public const int MinimumMmPerMinute = 10;
    public const int MaximumMmPerMinute = 20000;

    /// <summary>
    /// Null gives the default of 5000. Other values are clamped, e.g. 0 becomes 10 and 30000
    /// becomes 20000.
    /// </summary>
    public static int Sanitize(int? mmPerMinute)
    {
        if (mmPerMinute == null) return DefaultMmPerMinute;
        return Math.Clamp(mmPerMinute.Value, MinimumMmPerMinute, MaximumMmPerMinute);
    }

    /// <summary>
    /// A missing settings object at any level falls back to the default.
    /// </summary>
    public static int Current => Sanitize(
        UserSettings?.CartesianSettings?.VelocidadeEixoRotativoMmMin);
}

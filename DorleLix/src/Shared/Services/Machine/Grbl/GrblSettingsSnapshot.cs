/*
 * Holds GRBL settings as an immutable record, built up one key/value pair at a time starting from
 * Empty. Each recognised key fills one nullable property, so null means the setting was never
 * applied or its value did not parse.
 */
using System;
using System.Globalization;

namespace DorleLix.Modules.Shared.Services.Machine.Grbl;

public sealed record GrblSettingsSnapshot
{
    public static GrblSettingsSnapshot Empty { get; } = new();

    public double? MaxRateXMmPerMinute { get; init; }
    public double? MaxRateYMmPerMinute { get; init; }
    public double? MaxRateZMmPerMinute { get; init; }
    public double? AccelerationXMmPerSecondSquared { get; init; }
    public double? AccelerationYMmPerSecondSquared { get; init; }
    public double? AccelerationZMmPerSecondSquared { get; init; }
    public double? MaxTravelXMm { get; init; }
    public double? MaxTravelYMm { get; init; }
    public bool? HomingCycleEnabled { get; init; }
    public double? StepsPerMmZ { get; init; }
    public double? StepsPerMmA { get; init; }

    /// <summary>
    /// Only A and Z are mapped, case-insensitively; 'z' gives StepsPerMmZ, and any other axis, X
    /// included, gives null.
    /// </summary>
    public double? StepsPerMmOf(char axis)
    {
        return char.ToUpperInvariant(axis) switch
        {
            'A' => StepsPerMmA,
            'Z' => StepsPerMmZ,
            _ => null
        };
    }

    /// <summary>
    /// Returns a modified copy and leaves this instance unchanged. Keys must match exactly, dollar
    /// sign included; an unknown key or an unparsable value returns the same instance. For example,
    /// ("$22", "0") yields HomingCycleEnabled false, while "2.5" yields true.
    /// </summary>
    public GrblSettingsSnapshot WithSetting(string key, string value)
    {
        if (!TryParseNumber(value, out var numericValue))
            return this;

        return key switch
        {
            "$22" => this with { HomingCycleEnabled = numericValue != 0 },
            "$102" => this with { StepsPerMmZ = numericValue },
            "$103" => this with { StepsPerMmA = numericValue },
            "$110" => this with { MaxRateXMmPerMinute = numericValue },
            "$111" => this with { MaxRateYMmPerMinute = numericValue },
            "$112" => this with { MaxRateZMmPerMinute = numericValue },
            "$120" => this with { AccelerationXMmPerSecondSquared = numericValue },
            "$121" => this with { AccelerationYMmPerSecondSquared = numericValue },
            "$122" => this with { AccelerationZMmPerSecondSquared = numericValue },
            "$130" => this with { MaxTravelXMm = numericValue },
            "$131" => this with { MaxTravelYMm = numericValue },
            _ => this
        };
    }

    private static bool TryParseNumber(string? value, out double result)
    {
        // Commas become dots, so "80,5" parses as 80.5; a null value fails to parse.
        return double.TryParse(
            value?.Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out result);
    }
}

/*
 * Holds the settings of a 3D engraving job as a property bag, and provides value converters that
 * turn a string's null or empty state into a bool for bindings. The job settings have no logic of
 * their own, and each converter instance is stateless apart from its invert flag.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Serilog;

namespace DorleLix.Modules.Galvo.Pages.Engraving3D;

public class Job3DConfig
{
    /// <summary>
    /// Settings without an initializer start at zero or false, while the clean and surface-clean
    /// settings have non-zero defaults.
    /// </summary>
    public int Power { get; set; }
    public int MarkSpeed { get; set; }
    public int Frequency { get; set; }
    public int StepRiseEveryXLayers { get; set; }
    public float StepRiseMM { get; set; }
    public float LineSpacing { get; set; }
    public string RampMode { get; set; } = "linear";
    public int PowerEnd { get; set; }
    public int SpeedEnd { get; set; }
    public bool EnableCleanPass { get; set; }
    public int CleanEveryXLayers { get; set; }
    public int CleanPower { get; set; } = 15;
    public int CleanSpeed { get; set; } = 3000;
    public int CleanFrequency { get; set; } = 115;
    public float CleanLineSpacing { get; set; } = 0.01f;
    public int CleanRepetitions { get; set; } = 1;
    public string CleanMode { get; set; } = "last";
    public string ZDirection { get; set; } = "up";
    public bool EnableSurfaceClean { get; set; }
    public int SurfaceCleanPower { get; set; } = 90;
    public int SurfaceCleanSpeed { get; set; } = 1500;
    public int SurfaceCleanRepetitions { get; set; } = 1;
}

public static class StringConverters
{
    /// <summary>
    /// Shared instances are enough because a converter holds only a readonly flag.
    /// </summary>
    public static IValueConverter IsNullOrEmpty { get; } = new StringNullOrEmptyConverter(false);
    /// <summary>
    /// Built with invert set, so it returns the opposite result for the same input.
    /// </summary>
    public static IValueConverter IsNotNullOrEmpty { get; } = new StringNullOrEmptyConverter(true);
    
    private sealed class StringNullOrEmptyConverter : IValueConverter
    {
        private readonly bool _invert;
        public StringNullOrEmptyConverter(bool invert) { _invert = invert; }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // "value as string" turns any non-string value into null, so an int 5 counts as empty
            // and IsNullOrEmpty returns true.
            var isNull = string.IsNullOrEmpty(value as string);
            return _invert ? !isNull : isNull;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws on every call, so these converters only work in one-way bindings.
            throw new NotSupportedException();
        }
    }
}

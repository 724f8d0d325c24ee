/*
 * Maps a machine status value to a brush for the UI, with one fixed colour per known status and a
 * fallback colour for every other value; conversion runs one way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DorleLix.Modules.Shared.Services.Machine.Utils;

namespace DorleLix.Modules.Shared.Services.Machine.Converters;

public class MachineStatusTypeToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or a value that is not a status becomes the enum's default value and then goes
        // through the same switch.
        var status = value is MachineStatusType v ? v : default;

        return status switch
        {
            MachineStatusType.Operational => new SolidColorBrush(Color.Parse("#10b981")),
            MachineStatusType.Working => new SolidColorBrush(Color.Parse("#f59e0b")),
            MachineStatusType.Disconnected => new SolidColorBrush(Color.Parse("#ef4444")),
            _ => new SolidColorBrush(Color.Parse("#9aa4b2"))
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// Converts a machine model to its photo, Assets/Machines/&lt;model&gt;.png of the app. A model
/// without a photo gives no image, and the view shows its placeholder.
/// </summary>
public class MachineModelImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not MachineModel model)
            return null;

        var uri = new Uri($"avares://DorleLix/Assets/Machines/{model}.png");
        return AssetLoader.Exists(uri) ? new Bitmap(AssetLoader.Open(uri)) : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

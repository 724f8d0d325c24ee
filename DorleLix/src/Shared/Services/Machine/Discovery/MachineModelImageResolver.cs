using System;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

/// <summary>
/// Picture of each model on its machine card, from the app's assets (Assets/Machines/&lt;model&gt;.png).
/// </summary>
public static class MachineModelImageResolver
{
    public static string GetImagePath(MachineModel model) => $"avares://DorleLix/Assets/Machines/{model}.png";

    /// <summary>
    /// Null when the model has no picture, so the card shows none.
    /// </summary>
    public static IImage? GetImage(MachineModel model)
    {
        var uri = new Uri(GetImagePath(model));
        return AssetLoader.Exists(uri) ? new Bitmap(AssetLoader.Open(uri)) : null;
    }
}

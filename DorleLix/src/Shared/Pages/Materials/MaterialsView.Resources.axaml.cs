/*
 * Registers value converters and a data template in the view's resource dictionary under string
 * keys. The template builds a TextBlock whose text comes from the converter stored under
 * "RasterConverter", so that entry must exist before the template is used.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Converters;
using RasterResolutionConverter = DorleLix.Modules.Cartesian.Converters.RasterResolutionConverter;

namespace DorleLix.Modules.Shared.Pages.Materials;

public partial class MaterialsView
{
    private void AddResources()
    {
        Resources["GcodeModeToGeometryConverter"] = new GcodeModeToGeometryConverter();
        Resources["GcodeModeIsFillConverter"] = new GcodeModeIsFillConverter();
        Resources["RasterConverter"] = new RasterResolutionConverter();
        Resources["MaterialStatusToColorConverter"] = new MaterialStatusToColorConverter();
        Resources["MaterialStatusToLabelConverter"] = new MaterialStatusToLabelConverter();
        // Each templated item gets a new TextBlock. Both lambda arguments are ignored.
        Resources["RasterResolutionTemplate"] = new FuncDataTemplate<object>((_, _) => BuildRasterResolutionText());
    }

    private Control BuildRasterResolutionText()
    {
        var text = new TextBlock();
        // A Binding with no path binds to the whole DataContext, which here is the templated item.
        text.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = Resources["RasterConverter"] as IValueConverter
        });
        return text;
    }
}

/*
 * Sets up the camera filter panel. After the XAML loads, a filter-name converter is stored in the
 * view's resources. A set of static factories each return a fresh settings control for one filter
 * type, so no control instance is shared between callers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Pages.Camera.Converters;
using DorleLix.Modules.Shared.Pages.Camera.ViewModels;
namespace DorleLix.Modules.Shared.Pages.Camera.Components
{
    public partial class CameraFiltersView
    {
        private void InitializeComponent()
        {
            InitializeComponent(loadXaml: true);
            Resources["FiltersConverter"] = new FiltersConverter();
        }

        /// <summary>
        /// Each call builds a new control rather than caching one.
        /// </summary>
        private static Control CreateCannyFilterView()
        {
            return new CannyFilterView();
        }

        private static Control CreateSobelFilterView()
        {
            return new SobelFilterView();
        }

        private static Control CreateColorThresholdFilterView()
        {
            return new ColorThresholdFilterView();
        }

        private static Control CreateHsvThresholdFilterView()
        {
            return new HsvThresholdFilterView();
        }

        private static Control CreateGrayScaleFilterView()
        {
            return new GrayScaleFilterView();
        }

        private static Control CreateErodeFilterView()
        {
            return new ErodeFilterView();
        }

        private static Control CreateDilateFilterView()
        {
            return new DilateFilterView();
        }

        private static Control CreateBlurFilterView()
        {
            return new BlurFilterView();
        }

        private static Control CreateGaussianBlurFilterView()
        {
            return new GaussianBlurFilterView();
        }

        private static Control CreateBrightnessContrastFilterView()
        {
            return new BrightnessContrastFilterView();
        }

        private Control CreateFilterNameText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding
                {
                    Converter = Resources["FiltersConverter"] as IValueConverter
                }
            };
        }
    }
}

/*
 * Pairs an Avalonia control for the brightness/contrast filter with a ReactiveUI view model
 * holding two values. Each setter stores its value and raises PropertyChanged only when the new
 * value differs from the stored one.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels
{
    public partial class BrightnessContrastFilterView : UserControl
    {
        public BrightnessContrastFilterView()
        {
            InitializeComponent();
        }
    }

    public class BrightnessContrastFilterViewModel : BaseFilterViewModel
    {
        public int Brightness
        {
            get => _Brightness;
            set
            {
                this.RaiseAndSetIfChanged(ref _Brightness, value);
            }
        }
        /// <summary>
        /// Starts at 0, since the constructor only passes the filter on to the base class and sets
        /// nothing here.
        /// </summary>
        private int _Brightness;

        public float Contrast
        {
            get => _Contrast;
            set
            {
                this.RaiseAndSetIfChanged(ref _Contrast, value);
            }
        }
        /// <summary>
        /// Also starts at the float default of 0, and no range is enforced on assigned values.
        /// </summary>
        private float _Contrast;

        public BrightnessContrastFilterViewModel(CameraDLL.Models.Filters.BrightnessContrastFilter filter) : base(filter)
        {
        }
    }
}

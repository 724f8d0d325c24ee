/*
 * Pairs an Avalonia control for the blur filter with a ReactiveUI view model that offers a fixed
 * list of KSize choices and holds the chosen one, raising PropertyChanged only when it changes.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels
{
    public partial class BlurFilterView : UserControl
    {
        public BlurFilterView()
        {
            InitializeComponent();
        }
    }

    public class BlurFilterViewModel : BaseFilterViewModel
    {
        /// <summary>
        /// The values are fixed, all odd, and rise from 3 to 99. The KSize setter does not check
        /// against this list, so any int can be stored.
        /// </summary>
        public ObservableCollection<int> KSizes { get; } = new ObservableCollection<int>
        {
            3, 5, 7, 9, 15, 25, 41, 55, 75, 99
        };

        public int? KSize
        {
            get => _KSize;
            set
            {
                this.RaiseAndSetIfChanged(ref _KSize, value);
            }
        }
        /// <summary>
        /// Starts as null because nothing assigns it, so no size is chosen until the setter runs.
        /// </summary>
        private int? _KSize;

        public BlurFilterViewModel(CameraDLL.Models.Filters.BlurFilter filter) : base(filter)
        {
        }
    }
}

/*
 * Backs a rotary-axis flyout with the GCodeViewModel in its DataContext: opening the flyout has
 * the view model prepare the configuration, and the apply button awaits the view model's apply
 * step. It also exposes an IsExpanded styled property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using DorleLix.Modules.Cartesian.Pages.Gcode;

namespace DorleLix.Modules.Cartesian.Components
{
    public partial class ManualControl : UserControl
    {
        /// <summary>
        /// Defaults to true, so the control starts expanded unless styled or bound otherwise.
        /// </summary>
        public static readonly StyledProperty<bool> IsExpandedProperty =
            AvaloniaProperty.Register<ManualControl, bool>(nameof(IsExpanded), true);

        public bool IsExpanded
        {
            get => GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public ManualControl()
        {
            InitializeComponent();
        }

        private void RotaryAxisFlyout_Opening(object sender, EventArgs e)
        {
            if (DataContext is GCodeViewModel vm)
                vm.PrepareRotaryAxisConfiguration();
        }

        private async void ApplyRotaryAxis_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Without a GCodeViewModel the click does nothing.
            if (DataContext is not GCodeViewModel vm)
                return;

            // A false result leaves the flyout open.
            if (await vm.ApplyRotaryAxisConfigurationAsync())
                RotaryAxisButton.Flyout?.Hide();
        }
    }
}

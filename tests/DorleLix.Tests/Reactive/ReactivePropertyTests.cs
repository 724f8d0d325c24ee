/*
 * Checks the KSize property of DilateFilterViewModel. It must raise PropertyChanged once per real
 * change and skip a repeated value, and a shown DilateFilterView must pick up a new value in its
 * NumericUpDown.
 */
using CameraDLL.Models.Filters;
using DorleLix.Modules.Shared.Pages.Camera.ViewModels;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace DorleLix.Tests.Reactive;

public class ReactivePropertyTests
{
    [Fact]
    public void Reactive_property_notifies_once_per_change_and_not_for_the_same_value()
    {
        var vm = new DilateFilterViewModel(new DilateFilter { KSize = 3 });
        var changes = new List<int?>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DilateFilterViewModel.KSize))
                changes.Add(vm.KSize);
        };

        vm.KSize = 5;
        // Setting 5 a second time must raise nothing, which leaves changes holding only 5 and 7.
        vm.KSize = 5;
        vm.KSize = 7;

        Assert.Equal(new int?[] { 5, 7 }, changes);
    }

    [AvaloniaFact]
    public void The_view_shows_the_new_value_when_the_view_model_changes()
    {
        var vm = new DilateFilterViewModel(new DilateFilter { KSize = 3 });
        var window = new Window { Content = new DilateFilterView { DataContext = vm } };
        window.Show();
        var kernel = window.GetVisualDescendants().OfType<NumericUpDown>().First();

        vm.KSize = 9;

        // NumericUpDown.Value is a decimal, hence 9m.
        Assert.Equal(9m, kernel.Value);
    }
}

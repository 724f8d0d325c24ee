using CameraDLL.Models.Filters;
using DorleLix.Modules.Shared.Pages.Camera.ViewModels;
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
        vm.KSize = 5;
        vm.KSize = 7;

        Assert.Equal(new int?[] { 5, 7 }, changes);
    }
}

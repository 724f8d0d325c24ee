using System.Runtime.CompilerServices;
using ReactiveUI;

namespace DorleLix.Modules.Shared.ViewModels
{
    /// <summary>
    /// Base of the view models: a ReactiveObject whose subclasses can raise a change by name
    /// without <c>this.</c>.
    /// </summary>
    public class ViewModelBase : ReactiveObject
    {
        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
            IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);
    }
}

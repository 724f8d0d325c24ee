// Stands in for ReactiveUI.Validation.Extensions.ValidationRuleExtensions from the ReactiveUI.Validation package (not served here).
using System.Linq.Expressions;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Extensions;

public static class ValidationRuleExtensions
{
    /// <summary>
    /// Checks <paramref name="isPropertyValid"/> now and each time the property changes; while it
    /// fails, <paramref name="message"/> is the property's error (INotifyDataErrorInfo).
    /// </summary>
    public static IDisposable ValidationRule<TViewModel, TViewModelProp>(
        this TViewModel viewModel,
        Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
        Func<TViewModelProp, bool> isPropertyValid,
        string message)
        where TViewModel : ReactiveValidationObject
    {
        var propertyName = ((MemberExpression)viewModelProperty.Body).Member.Name;
        var rule = viewModel.AddRule(propertyName, message);
        var subscription = viewModel.WhenAnyValue(viewModelProperty)
            .Subscribe(value => viewModel.SetValid(rule, isPropertyValid(value)));
        viewModel.AddSubscription(subscription);
        return subscription;
    }
}

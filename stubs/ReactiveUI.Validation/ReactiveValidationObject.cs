// Stands in for ReactiveUI.Validation.Helpers.ReactiveValidationObject from the ReactiveUI.Validation package (not served here).
// A ReactiveObject whose validation rules report their errors through INotifyDataErrorInfo.
using System.Collections;
using System.ComponentModel;

namespace ReactiveUI.Validation.Helpers;

/// <summary>
/// Unlike the ReactiveUI.Validation class, this stub has no ValidationContext and does not
/// implement IValidatableViewModel; its rules live in a private list.
/// </summary>
public abstract class ReactiveValidationObject : ReactiveObject, INotifyDataErrorInfo, IDisposable
{
    private readonly List<ValidationRuleState> _rules = new();
    private readonly List<IDisposable> _subscriptions = new();

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public bool HasErrors => _rules.Any(r => !r.IsValid);

    public IEnumerable GetErrors(string? propertyName) =>
        _rules.Where(r => !r.IsValid && (string.IsNullOrEmpty(propertyName) || r.PropertyName == propertyName))
              .Select(r => r.Message)
              .ToList();

    internal ValidationRuleState AddRule(string propertyName, string message)
    {
        var rule = new ValidationRuleState(propertyName, message);
        _rules.Add(rule);
        return rule;
    }

    internal void AddSubscription(IDisposable subscription) => _subscriptions.Add(subscription);

    internal void SetValid(ValidationRuleState rule, bool isValid)
    {
        if (rule.IsValid == isValid)
            return;
        var hadErrors = HasErrors;
        rule.IsValid = isValid;
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(rule.PropertyName));
        if (hadErrors != HasErrors)
            this.RaisePropertyChanged(nameof(HasErrors));
    }

    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
            subscription.Dispose();
        _subscriptions.Clear();
    }
}

internal sealed class ValidationRuleState(string propertyName, string message)
{
    public string PropertyName { get; } = propertyName;
    public string Message { get; } = message;
    public bool IsValid { get; set; } = true;
}

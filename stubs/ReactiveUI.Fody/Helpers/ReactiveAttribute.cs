// Stands in for ReactiveUI.Fody.Helpers.ReactiveAttribute from the ReactiveUI.Fody package (not served here).
// The ReactiveUI weaver (stubs/ReactiveUI.Fody/Weaver) rewrites the setter of each auto-property
// that carries it to raise PropertyChanging/PropertyChanged when the value changes.
namespace ReactiveUI.Fody.Helpers;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute
{
}

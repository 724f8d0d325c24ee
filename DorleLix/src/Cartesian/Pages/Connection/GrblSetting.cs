/*
 * Holds one Grbl setting as a key, value and description whose [Reactive] properties raise change
 * notifications for bound views.
 */
namespace DorleLix.Modules.Cartesian.Pages.Connection;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

/// <summary>
/// Grbl setting line, such as $100=80
/// </summary>
public class GrblSetting : ReactiveObject
{
	[Reactive]
	public string Key { get; set; }

	[Reactive]
	public string Value { get; set; }

	[Reactive]
	public string Description { get; set; }

	public GrblSetting()
	{
		// Starting all three as empty strings keeps them non-null until real values are assigned.
		Key = string.Empty;
		Value = string.Empty;
		Description = string.Empty;
	}
}

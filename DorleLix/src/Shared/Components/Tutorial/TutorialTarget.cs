using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace DorleLix.Modules.Shared.Components.Tutorial;

/// <summary>
/// Referências até os controles que o tutorial guiado aponta (AttachedProperty `Id`).
/// </summary>
public static class TutorialTarget
{
    public static readonly AttachedProperty<string?> IdProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Id", typeof(TutorialTarget));

    public static string? GetId(Control control)
        => control.GetValue(IdProperty);

    public static void SetId(Control control, string? value)
        => control.SetValue(IdProperty, value);

    /// <summary>
    /// Primeiro controle visível cujo `tut:TutorialTarget.Id` está em <paramref name="ids"/>,
    /// na ordem de preferência dada. Ignora controles dentro de <paramref name="ignore"/>.
    /// </summary>
    public static Control? Find(Visual root, IReadOnlyList<string> ids, Visual? ignore = null)
    {
        if (ids.Count == 0)
        {
            return null;
        }

        // Collects every marked, shown control once, so each id below searches this list instead
        // of walking the tree again.
        var targets = root.GetVisualDescendants()
            .OfType<Control>()
            .Where(c => GetId(c) is not null && (ignore is null || !ignore.IsVisualAncestorOf(c)))
            .Where(IsShown)
            .ToList();

        // Ids are tried in the order given, so an earlier id wins even if a later one's control
        // comes first in the tree.
        foreach (var id in ids)
        {
            var target = targets.FirstOrDefault(c => string.Equals(GetId(c), id, StringComparison.Ordinal));
            if (target is not null)
            {
                return target;
            }
        }

        return null;
    }

    /// <summary>
    /// Visible through all ancestors and laid out with a nonzero size; a control not yet measured
    /// has zero bounds and is never found.
    /// </summary>
    private static bool IsShown(Control control) =>
        control.IsEffectivelyVisible && control.Bounds.Width > 0 && control.Bounds.Height > 0;
}

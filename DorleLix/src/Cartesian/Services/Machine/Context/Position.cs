/*
 * Holds the machine's X, Y, Z and A coordinates as reactive values that notify observers when set.
 */
using ReactiveUI.Fody.Helpers;
using ReactiveUI;
using System.Reactive.Linq;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class Position : ReactiveObject
{
    [Reactive] public double X { get; set; }
    [Reactive] public double Y { get; set; }
    [Reactive] public double Z { get; set; }
    [Reactive] public double A { get; set; }
}

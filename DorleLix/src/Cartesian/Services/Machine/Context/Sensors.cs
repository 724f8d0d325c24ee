/*
 * Holds the Therm, Level and Flowrate readings as text, with reactive flags for sensing overall
 * and for each reading. The readings start empty and every flag starts false.
 */
using ReactiveUI.Fody.Helpers;
using ReactiveUI;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class Sensors : ReactiveObject
{
    [Reactive]
    public string Therm { get; set; }
    [Reactive]
    public string Level { get; set; }
    [Reactive]
    public string Flowrate { get; set; }
    [Reactive]
    public bool Enabled { get; set; }
    [Reactive]
    public bool ThermEnabled { get; set; }
    [Reactive]
    public bool LevelEnabled { get; set; }
    [Reactive]
    public bool FlowrateEnabled { get; set; }

    public Sensors()
    {
        Therm = string.Empty;
        Level = string.Empty;
        Flowrate = string.Empty;
    }
}

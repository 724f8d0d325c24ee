using System.ComponentModel;
using DorleLix.Modules.Shared.Services.Session;
using ReactiveUI;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// What the connected machine can do, read from the session's controller. With no machine
/// connected nothing is available.
/// </summary>
public sealed class MachineFeatures : ReactiveObject
{
    public static MachineFeatures Instance { get; } = new();

    private ISession? _session;

    private MachineFeatures()
    {
    }

    /// <summary>
    /// Follows the session: every feature is raised again when its controller or profile changes.
    /// </summary>
    public static void Initialize(ISession session)
    {
        Instance._session = session;
        if (session is INotifyPropertyChanged notifyingSession)
            notifyingSession.PropertyChanged += (_, _) => Instance.RaiseAll();
        Instance.RaiseAll();
    }

    private MachineModel Model => _session?.Controller?.Model ?? MachineModel.None;

    /// <summary>
    /// UV machines (the Ultra, or a session on the UV profile) take frequency and pulse width per
    /// layer instead of power.
    /// </summary>
    public bool SupportsUvLaserParameters =>
        Model == MachineModel.DueUltra || _session?.GalvoMachineProfile == GalvoMachineProfile.UV;

    public bool UsesPulseWidth => SupportsUvLaserParameters;

    public bool IsUv2Available => SupportsUvLaserParameters;

    /// <summary>
    /// Every machine this program drives hatches in two directions; without one connected the
    /// cross-hatch flag is left out of the generated job.
    /// </summary>
    public bool SupportsCrossHatch => Model != MachineModel.None;

    public bool DoorBlocksOnlyLaser => DoorBlocksOnlyLaserFor(Model);

    /// <summary>
    /// Models whose lid switch inhibits only the laser, so an open lid still lets the head move:
    /// the Flow 2 and Flow 2 Pro. Every other model, None included, stops the whole operation.
    /// </summary>
    public static bool DoorBlocksOnlyLaserFor(MachineModel model) =>
        model is MachineModel.DueFlow2 or MachineModel.DueFlow2Pro;

    private void RaiseAll()
    {
        this.RaisePropertyChanged(nameof(SupportsUvLaserParameters));
        this.RaisePropertyChanged(nameof(UsesPulseWidth));
        this.RaisePropertyChanged(nameof(IsUv2Available));
        this.RaisePropertyChanged(nameof(SupportsCrossHatch));
        this.RaisePropertyChanged(nameof(DoorBlocksOnlyLaser));
    }
}

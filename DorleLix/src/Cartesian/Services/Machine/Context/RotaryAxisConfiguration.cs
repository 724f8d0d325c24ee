/*
 * Keeps one rotary axis setup: its letter, the confirmed and requested enable states, and a
 * diameter with a circumference derived from it. Enabling is a request/confirm cycle. Prepare
 * copies IsEnabled into RequestedEnabled, a caller edits the request, and ConfirmRequestedState
 * adopts it. UpdateEnabledFromMachine sets both states at once.
 */
using DorleLix.Modules.Shared.Services.Machine.Utils;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context;

public class RotaryAxisConfiguration : ReactiveObject
{
    private decimal? _diameterMm;
    private const decimal Pi = 3.141592653589793m;

    public char AxisLetter { get; set; }

    public string StepsPerMmSetting =>
        MachineRotaryAxis.StepsPerMmSetting(AxisLetter);

    [Reactive] public bool RequestedEnabled { get; set; }
    [Reactive] public bool IsEnabled { get; private set; }
    [Reactive] public bool IsApplying { get; set; }
    [Reactive] public string? ValidationMessage { get; set; }

    public decimal? DiameterMm
    {
        get => _diameterMm;
        set
        {
            // Returning early keeps ValidationMessage from being cleared when the same diameter is
            // set again.
            if (_diameterMm == value)
                return;

            this.RaiseAndSetIfChanged(ref _diameterMm, value);
            this.RaisePropertyChanged(nameof(CircumferenceMm));
            ValidationMessage = string.Empty;
        }
    }

    public decimal? CircumferenceMm
    {
        get => DiameterMm is { } d ? decimal.Round(d * Pi, 3) : null;
        // Setting the circumference stores a diameter. For example, 31.416 gives 10.000, and
        // reading it back gives 31.416.
        set => DiameterMm = value is { } c ? decimal.Round(c / Pi, 3) : null;
    }

    public void Prepare()
    {
        RequestedEnabled = IsEnabled;
        ValidationMessage = string.Empty;
    }

    public void UpdateDiameterFromMachine(decimal diameterMm)
    {
        DiameterMm = diameterMm;
    }

    public void UpdateEnabledFromMachine(bool enabled)
    {
        IsEnabled = enabled;
        RequestedEnabled = enabled;
    }

    public void ConfirmRequestedState()
    {
        IsEnabled = RequestedEnabled;
    }

    /// <summary>
    /// Both conversions use one formula, because s = 3200 / (π·d) solves to d = 3200 / (π·s). For
    /// example, a 10 mm diameter gives 101.859.
    /// </summary>
    public static decimal StepsPerMmFromDiameter(decimal diameterMm) =>
        decimal.Round(3200m / (Pi * diameterMm), 3);

    public static decimal DiameterFromStepsPerMm(decimal stepsPerMm) =>
        decimal.Round(3200m / (Pi * stepsPerMm), 3);
}

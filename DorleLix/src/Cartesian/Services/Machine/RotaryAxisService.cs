/*
 * Applies the requested rotary axis settings to the machine. A chain of checks runs first, and
 * each check returns false at the first failure. The first three checks also leave a message on
 * the shared configuration. If the firmware stores the rotary axis, the settings go to the
 * firmware. Otherwise the diameter becomes steps per millimetre and the enable flag is saved in
 * local user settings. On success the requested state is confirmed and fresh machine info is
 * requested.
 */
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using DorleLix.Modules.Cartesian.Services.Machine.Utils;
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Globals;

namespace DorleLix.Modules.Cartesian.Services.Machine;

/// <summary>
/// Aplica a configuração do eixo rotativo na máquina.
/// </summary>
public static class RotaryAxisService
{
    public static async Task<bool> ApplyAsync(CartesianController controller)
    {
        var context = controller.Context;
        var cfg = context.Actuators.RotaryAxis;
        if (!context.Capabilities.HasRotaryAxis)
        {
            cfg.ValidationMessage = "Esta máquina não possui eixo rotativo.";
            return false;
        }

        var state = context.States.CurrentState;
        // Only Run and Hold block the change; other states such as Alarm or Idle pass.
        if (state is Enums.MachineState.Run or Enums.MachineState.Hold)
        {
            cfg.ValidationMessage = "Pare o trabalho antes de aplicar a configuração.";
            return false;
        }

        // A null diameter also fails this pattern, so the later DiameterMm! reads always have a
        // value.
        if (cfg.DiameterMm is not > 0m)
        {
            cfg.ValidationMessage = "Informe um diâmetro maior que zero.";
            return false;
        }

        IFirmwareApi? firmwareApi = controller.Api;
        ICartesianApi? api = firmwareApi as ICartesianApi;
        // Returns false without setting a message.
        if (api == null) return false;

        // The finally block resets IsApplying whether the apply succeeds, fails or throws.
        cfg.IsApplying = true;
        cfg.ValidationMessage = string.Empty;
        try
        {
            if (context.Capabilities.FirmwareStoresRotaryAxis)
            {
                float diameterMm = (float)cfg.DiameterMm!.Value;
                await context.Interpreter.SendCommandAndWaitForConfirmationAsync(
                    () => api.SetRotaryAxis(cfg.RequestedEnabled, diameterMm));
            }
            else
            {
                // When the axis is being disabled, no command is sent and only the saved setting
                // changes.
                if (cfg.RequestedEnabled)
                {
                    decimal stepsPerMm = RotaryAxisConfiguration.StepsPerMmFromDiameter(cfg.DiameterMm!.Value);
                    await context.Interpreter.SendCommandAndWaitForConfirmationAsync(
                        () => api.SetRotaryAxisStepsPerMm(stepsPerMm));
                }

                UserSettings.CartesianSettings.EixoRotativo = cfg.RequestedEnabled;
                SettingsManager.Instance.Save(UserSettings);
            }

            cfg.ConfirmRequestedState();
            api.RequestMachineInfo();
            return true;
        }
        catch (Exception)
        {
            cfg.ValidationMessage = "A máquina não confirmou a configuração.";
            return false;
        }
        finally
        {
            cfg.IsApplying = false;
        }
    }
}

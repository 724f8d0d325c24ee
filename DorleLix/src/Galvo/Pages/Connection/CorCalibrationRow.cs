using System.Reactive;
using ReactiveUI;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// Linha do relatório da calibração, com o comando <see cref="ApplyCommand"/> para aplicar o valor calibrado na máquina.
/// O comando recebe a ação de aplicar já amarrada ao valor calibrado desta linha.
/// </summary>
public sealed class CorCalibrationRow : ReactiveObject
{
    /// <summary>Parâmetro do `.cor` a que a linha se refere.</summary>
    public CorCalibrationSetting Setting { get; }

    /// <summary>Nome do parâmetro exibido no relatório.</summary>
    public string Label { get; }

    /// <summary>Valor encontrado pela calibração, já formatado.</summary>
    public string Calibrated { get; }

    /// <summary>Valor atual na máquina, já formatado.</summary>
    public string Current { get; }

    /// <summary>Valor calibrado é diferente do atual.</summary>
    public bool IsDifferent { get; }

    /// <summary>Parâmetro cuja diferença pede atenção.</summary>
    public bool IsCritical { get; }

    /// <summary>Diferença num parâmetro crítico.</summary>
    public bool IsCriticalDifference => IsDifferent && IsCritical;

    /// <summary>Aplica o valor calibrado desta linha na máquina.</summary>
    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }

    /// <param name="apply">Ação que aplica o valor calibrado desta linha.</param>
    public CorCalibrationRow(CorCalibrationSetting setting, string label, string calibrated, string current, bool isDifferent, bool isCritical, System.Action apply)
    {
        // All values are fixed here and raise no change notifications, so a changed machine value
        // needs a new row.
        Setting = setting;
        Label = label;
        Calibrated = calibrated;
        Current = current;
        IsDifferent = isDifferent;
        IsCritical = isCritical;
        // No canExecute is given, so the command stays enabled even when IsDifferent is false.
        // Exceptions from apply surface on ThrownExceptions rather than at the caller.
        ApplyCommand = ReactiveUI.ReactiveCommand.Create(apply);
    }
}

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>Como o desenho foi encaixado na foto da conferência.</summary>
public enum CheckAlignMode
{
    /// <summary>Pelas 4 bordas da placa: a placa dá a escala e a posição.</summary>
    Plate,
    /// <summary>Pelos anéis, no melhor encaixe: só sobra o erro local.</summary>
    Rings,
}

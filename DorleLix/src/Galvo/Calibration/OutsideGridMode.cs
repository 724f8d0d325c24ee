namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>O que a correção faz nos nós da tabela fora do gabarito.</summary>
public enum OutsideGridMode
{
    /// <summary>A correção da borda some em <c>falloffMm</c> e o resto fica com o .cor antigo.</summary>
    Fade,
    /// <summary>A correção da borda continua proporcionalmente até a borda do campo.</summary>
    Proportional,
}

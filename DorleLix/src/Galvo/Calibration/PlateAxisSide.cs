namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>Lado da placa pelo eixo do gabarito: +X é o da seta, +Y o dos traços.</summary>
public enum PlateAxisSide
{
    PlusX,
    MinusX,
    PlusY,
    MinusY,
}

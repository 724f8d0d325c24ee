namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>Lado de uma borda da placa em relação ao quadro da grade na foto.</summary>
public enum PlateSide
{
    Left,
    Right,
    Top,
    Bottom,
}

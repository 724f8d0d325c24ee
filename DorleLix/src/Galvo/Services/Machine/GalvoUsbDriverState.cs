namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Situação do driver USB da marcadora.
/// </summary>
public enum GalvoUsbDriverState
{
    /// <summary>Não deu para verificar (fora do Windows, ou a consulta falhou).</summary>
    Unknown,
    Missing,
    Installed,
}

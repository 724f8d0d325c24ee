namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Verifica se o driver USB da marcadora está instalado.
/// </summary>
public interface IGalvoUsbDriverProbe
{
    GalvoUsbDriverState Probe();
}

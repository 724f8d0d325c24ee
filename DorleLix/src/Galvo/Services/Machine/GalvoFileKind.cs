namespace DorleLix.Modules.Galvo.Services.Machine;

/// Arquivo da máquina cuja origem o app registra.
public enum GalvoFileKind
{
    Correction,
    Settings,
}

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Um dispositivo da marcadora encontrado na máquina, já na forma que o teste entende.
/// </summary>
public sealed record GalvoUsbDeviceRecord(string InstanceId, string Service, bool IsPresent);

/// <summary>
/// Verificação do driver da marcadora a partir dos registros de dispositivo do Windows.
/// </summary>
public static class GalvoUsbDriverCheck
{
    /// <summary>
    /// Hardware ID da marcadora.
    /// </summary>
    public const string HardwareId = @"USB\VID_9588&PID_9899";

    /// <summary>
    /// Classifica um conjunto de registros do Windows.
    ///
    /// <para>Regra de presença: se houver um registro marcado como presente, avalia
    /// apenas nele; se nenhum estiver presente, avalia todos (dispositivo ainda em
    /// aparecimento, sem marca de presença).</para>
    /// </summary>
    public static GalvoUsbDriverState Evaluate(IEnumerable<GalvoUsbDeviceRecord> records)
    {
        // The records are materialised once so that the input is not enumerated twice.
        var all = records.ToList();
        var present = all.Where(r => r.IsPresent).ToList();
        // Example: if a present record uses WinUSB and an absent one has no driver, only the
        // present record is judged, so the result is Installed.
        var candidates = present.Count > 0 ? present : all;

        if (candidates.Count == 0)
            return GalvoUsbDriverState.Unknown;

        // One supported service among the candidates is enough for Installed.
        if (!candidates.Any(r => IsSupportedService(r.Service)))
            return GalvoUsbDriverState.Missing;

        return GalvoUsbDriverState.Installed;
    }

    /// <summary>
    /// Serviços aceitos como driver de marcadora: libusbK, WinUSB e libusb0.
    /// </summary>
    private static readonly string[] SupportedServices = ["libusbK", "WinUSB", "libusb0"];

    /// <summary>
    /// A null service is never supported. The comparison ignores case, so "winusb" is accepted.
    /// </summary>
    public static bool IsSupportedService(string? service) =>
        service is not null
        && SupportedServices.Any(s => string.Equals(s, service, StringComparison.OrdinalIgnoreCase));
}

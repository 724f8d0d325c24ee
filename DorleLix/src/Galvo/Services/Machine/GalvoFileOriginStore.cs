using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// De onde veio a cópia que o app usa de cada arquivo da máquina, e quando foi carregada.
public sealed record GalvoFileOrigin(string SourcePath, DateTime LoadedAt, string Md5, bool IsBundled);

/// Guarda, para cada arquivo da máquina, de onde foi carregado e quando ("cachekey-origem-arquivos.json"),
/// pela MD5 da cópia gravada: se a cópia foi mexida por fora, ou é anterior a este registro, a origem não
/// bate e a gente cai num aviso curto em vez da origem errada. O MD5 não existe para ser seguro aqui — é
/// identidade do arquivo no disco, para saber se ele ainda é a cópia registrada.
public sealed class GalvoFileOriginStore
{
    readonly string _path;
    /// <summary>
    /// There is one record file per cache key, inside the given directory.
    /// </summary>
    public GalvoFileOriginStore(string directory, string cacheKey) => _path = Path.Combine(directory, $"{cacheKey}-origem-arquivos.json");

    public GalvoFileOrigin? Get(GalvoFileKind kind) => Read().TryGetValue(kind, out GalvoFileOrigin? origin) ? origin : null;

    /// <summary>
    /// Read-modify-write: only this kind's entry is replaced and the others are kept. The hash is
    /// taken from cachedPath, so that file must already exist when this is called.
    /// </summary>
    public void Record(GalvoFileKind kind, string sourcePath, string cachedPath, bool isBundled, DateTime now)
    {
        Dictionary<GalvoFileKind, GalvoFileOrigin> entries = Read();
        entries[kind] = new GalvoFileOrigin(sourcePath, now, Md5Of(cachedPath), isBundled);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonConvert.SerializeObject(entries, Formatting.Indented));
    }

    /// O que mostrar de origem do arquivo no app. Vazio quando o arquivo no campo não é a cópia do cache
    /// (carregaram por fora) ou quando essa cópia não existe.
    public string Describe(GalvoFileKind kind, string? currentPath, string cachePath)
    {
        // Quotes and spaces around currentPath are removed, and both paths are made absolute
        // before comparing, so a quoted or relative path still matches the cache.
        if (string.IsNullOrWhiteSpace(currentPath) || !SamePath(currentPath, cachePath)) return string.Empty;
        if (!File.Exists(cachePath)) return string.Empty;
        GalvoFileOrigin? origin = Get(kind);
        // A missing entry and a changed copy give the same message. Hex case is ignored when
        // comparing.
        if (origin is null || !string.Equals(origin.Md5, Md5Of(cachePath), StringComparison.OrdinalIgnoreCase))
            return "Cópia de origem desconhecida: foi feita antes deste registro, ou o arquivo foi alterado fora do app.";
        // A fixed pt-BR culture keeps the date format independent of the machine's settings.
        string when = origin.LoadedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR"));
        return origin.IsBundled
            ? $"Cópia do arquivo padrão do app ({Path.GetFileName(origin.SourcePath)}), carregado em {when}."
            : $"Cópia de {origin.SourcePath}, carregado em {when}.";
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result all give an empty map, so Get returns null
    /// and Record starts a fresh file.
    /// </summary>
    private Dictionary<GalvoFileKind, GalvoFileOrigin> Read()
    {
        try
        {
            if (File.Exists(_path))
                return JsonConvert.DeserializeObject<Dictionary<GalvoFileKind, GalvoFileOrigin>>(File.ReadAllText(_path))
                       ?? new Dictionary<GalvoFileKind, GalvoFileOrigin>();
        }
        catch (Exception)
        {
            // Registro ilegível: fica sem origem.
        }
        return new Dictionary<GalvoFileKind, GalvoFileOrigin>();
    }

    internal static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a.Trim().Trim('"')),
        Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    static string Md5Of(string path) => Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));

}

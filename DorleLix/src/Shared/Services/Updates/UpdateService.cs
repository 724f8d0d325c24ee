/*
 * Checks a channel for a newer release and fetches its installer for this computer's architecture.
 * CheckAsync builds the manifest address from the configured base and the normalized channel, then
 * reads the JSON and compares its version with the running one. It then picks the matching package
 * and rewrites that package's Url to an absolute address. DownloadAsync expects that resolved
 * package: it streams the file into a ".part" file, verifies size and SHA-256, then moves it to a
 * path named by version and architecture. FindDownloadedAsync uses the same path and check to
 * reuse a finished download. A failed check returns a Failed result with a message for the screen,
 * while download failures throw UpdateException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Updates;

/// <summary>
/// Lê o manifesto do canal em <c>{base}{canal}/manifest.json</c> (base em <see cref="UpdateConfig"/>),
/// escolhe o pacote da arquitetura deste computador e baixa o instalador, conferindo tamanho e SHA-256.
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Lets lowercase keys such as "version" or "sha256" bind to the Pascal-case properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string? _baseUrl;
    private readonly string _currentVersion;
    private readonly string _downloadDirectory;

    public UpdateService(HttpMessageHandler? handler = null, string? currentVersion = null, string? downloadDirectory = null)
    {
        _http = handler != null ? new HttpClient(handler) : new HttpClient();
        // The download is streamed, so the timeout bounds the manifest and the download's headers,
        // not the whole file.
        _http.Timeout = TimeSpan.FromMinutes(2);
        // A null base leaves the service unconfigured; CheckAsync then returns NotConfigured
        // before ManifestUri dereferences it.
        _baseUrl = UpdateConfig.ResolveBaseUrl();
        _currentVersion = currentVersion ?? AppInfo.Version;
        _downloadDirectory = downloadDirectory ?? Path.Combine(Path.GetTempPath(), "Atualizacoes");
    }

    public bool IsConfigured => _baseUrl != null;

    public async Task<UpdateCheckResult> CheckAsync(string channel, CancellationToken ct = default)
    {
        if (_baseUrl == null)
            return new UpdateCheckResult(UpdateCheckStatus.NotConfigured);

        UpdateManifest? manifest;
        try
        {
            using var response = await _http.GetAsync(ManifestUri(channel), ct);
            if (!response.IsSuccessStatusCode)
                return Failed($"O servidor de atualização respondeu com erro ({(int)response.StatusCode}).");
            manifest = JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync(ct), JsonOptions);
        }
        catch (HttpRequestException)
        {
            return Failed("Não foi possível conectar ao servidor de atualização. Verifique sua internet.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the client's two-minute timeout lands here; a cancellation requested through ct
            // is not caught and reaches the caller.
            return Failed("O servidor de atualização demorou para responder. Tente novamente.");
        }
        catch (JsonException)
        {
            return Failed("Resposta inesperada do servidor de atualização.");
        }

        // A body of literal JSON null deserializes to null and is treated like a malformed reply.
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
            return Failed("Resposta inesperada do servidor de atualização.");

        // Equal versions, and a published version lower than the running one, both count as up to
        // date. For example, "1.5.0" against "1.5.0" gives 0.
        if (CompareVersions(manifest.Version, _currentVersion) <= 0)
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, manifest);

        // Every architecture other than Arm64, x86 included, looks for the "x64" package.
        string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        // When several packages share an architecture, the first listed wins.
        UpdatePackage? package = manifest.Packages.FirstOrDefault(p => string.Equals(p.Arch, arch, StringComparison.OrdinalIgnoreCase));
        if (package == null)
            return Failed($"A versão {manifest.Version} não tem instalador para este computador ({arch}).");

        // A relative package address is taken from the manifest's own address.
        package.Url = new Uri(ManifestUri(channel), package.Url).ToString();
        // The package is returned with its Url already made absolute, which is the address
        // DownloadAsync requests.
        return new UpdateCheckResult(UpdateCheckStatus.Available, manifest, package);
    }

    public async Task<string> DownloadAsync(UpdateManifest manifest, UpdatePackage package, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        string target = TargetPath(manifest, package);
        // Writing to a side file keeps a partial download from ever sitting at the target path
        // that FindDownloadedAsync checks.
        string temp = target + ".part";
        Directory.CreateDirectory(_downloadDirectory);
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is read in chunks below
            // rather than buffered whole.
            using var response = await _http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"Não foi possível baixar a atualização (erro {(int)response.StatusCode}).");

            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = File.Create(temp))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                // Progress is a fraction, e.g. 40 MB read of an 80 MB Size reports 0.5; with Size
                // 0 only this initial 0 is reported.
                progress?.Report(0);
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    total += read;
                    if (package.Size > 0)
                        progress?.Report((double)total / package.Size);
                }
            }

            // Runs after the using block has closed both streams, so the hash covers the fully
            // flushed file.
            if (!await MatchesAsync(temp, package, ct))
                throw new UpdateException("O arquivo baixado não confere com o publicado. Tente baixar de novo.");

            // Overwrites any earlier file for the same version and architecture.
            File.Move(temp, target, true);
            return target;
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException("A conexão caiu durante o download. Tente novamente.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException("O servidor de atualização demorou para responder. Tente novamente.", ex);
        }
        catch (IOException ex)
        {
            throw new UpdateException("Não foi possível gravar a atualização no disco.", ex);
        }
        finally
        {
            // On success the .part file has already been moved, so this only removes leftovers
            // from a failure or cancellation.
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    public async Task<string?> FindDownloadedAsync(UpdateManifest manifest, UpdatePackage package, CancellationToken ct = default)
    {
        string target = TargetPath(manifest, package);
        // A file whose size or hash does not match yields null, so the caller downloads again.
        return File.Exists(target) && await MatchesAsync(target, package, ct) ? target : null;
    }

    private Uri ManifestUri(string channel) => new(new Uri(_baseUrl!), $"{UpdateConfig.NormalizeChannel(channel)}/manifest.json");

    /// <summary>One file per version and architecture, so a finished download is found again.</summary>
    private string TargetPath(UpdateManifest manifest, UpdatePackage package) =>
        Path.Combine(_downloadDirectory, string.Concat($"Setup-{manifest.Version}-{package.Arch}.exe".Where(c => !Path.GetInvalidFileNameChars().Contains(c))));

    private static async Task<bool> MatchesAsync(string path, UpdatePackage package, CancellationToken ct)
    {
        // Comparing length first avoids hashing a file that cannot match.
        if (new FileInfo(path).Length != package.Size)
            return false;
        await using var file = File.OpenRead(path);
        // ToHexString produces uppercase hex; the comparison ignores case, so a lowercase
        // published hash still matches.
        string hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
        return string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static UpdateCheckResult Failed(string error) => new(UpdateCheckStatus.Failed, Error: error);

    /// <summary>
    /// Numeric parts first ("1.10.0" &gt; "1.9.2"); on a tie a release beats a pre-release
    /// ("1.5.0" &gt; "1.5.0-beta.2"), and two pre-releases compare as text.
    /// </summary>
    internal static int CompareVersions(string a, string b)
    {
        static (Version number, string? pre) Split(string v)
        {
            // For example, " v1.5.0-beta.2" becomes ("1.5.0", "beta.2"): the text is trimmed, the
            // leading v is removed, and it splits at the first hyphen only. An unparsable number
            // is read as 0.0.
            string[] parts = v.Trim().TrimStart('v', 'V').Split('-', 2);
            return (Version.TryParse(parts[0], out var n) ? n : new Version(0, 0), parts.Length > 1 ? parts[1] : null);
        }

        var (na, pa) = Split(a);
        var (nb, pb) = Split(b);
        int byNumber = na.CompareTo(nb);
        // pa == pb covers two releases and two identical pre-release tags, leaving the numeric
        // result.
        if (byNumber != 0 || pa == pb) return byNumber;
        if (pa == null) return 1;
        if (pb == null) return -1;
        // Ordinal text comparison, so "beta.10" sorts before "beta.2" because '1' precedes '2'.
        return string.CompareOrdinal(pa, pb);
    }
}

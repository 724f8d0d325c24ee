// Stands in for the update server: GET <channel>/manifest.json announces one version with an
// installer per architecture, and GET <channel>/<installer> serves that file (placeholder bytes,
// size and SHA-256 as announced).
//   --version v   the version announced on every channel (default 99.0.0)
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Cloud.Updates;

public sealed class UpdatesHost(Options options) : IHost
{
    private readonly string _version = options.Get("version") ?? "99.0.0";

    private static readonly string[] Archs = ["x64", "arm64"];

    public async Task HandleAsync(HttpListenerContext c)
    {
        string[] parts = Http.Path(c).Split('/');
        if (c.Request.HttpMethod != "GET" || parts.Length != 2)
        {
            c.Response.StatusCode = 404;
            return;
        }

        string channel = parts[0];
        if (parts[1] == "manifest.json")
        {
            await Http.WriteJsonAsync(c, 200, new
            {
                version = _version,
                notes = $"Versão {_version} do canal {channel}.",
                packages = Archs.Select(arch =>
                {
                    byte[] file = Installer(arch);
                    return new { arch, url = FileName(arch), size = file.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(file)) };
                }),
            });
            return;
        }

        string? match = Archs.FirstOrDefault(a => FileName(a) == parts[1]);
        if (match == null)
        {
            c.Response.StatusCode = 404;
            return;
        }
        await Http.WriteBytesAsync(c, "application/octet-stream", Installer(match));
    }

    private string FileName(string arch) => $"Setup-{_version}-{arch}.exe";

    /// <summary>About 300 KB of text, so a download reports progress several times.</summary>
    private byte[] Installer(string arch) =>
        Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat($"stand-in installer {_version} {arch}\n", 10_000)));
}

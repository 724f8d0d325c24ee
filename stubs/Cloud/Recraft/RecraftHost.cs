// Stands in for the Recraft API: POST [v1/]images/generations with the account's bearer token
// answers {data:[{url}]} pointing at files/<id>.svg on this host, which serves a placeholder SVG
// titled with the prompt. Wrong token: 401; blank prompt: 400.
//   --token t   the only token accepted (default recraft-demo-token)
using System.Collections.Concurrent;
using System.Net;
using System.Security;
using System.Text;

namespace Cloud.Recraft;

public sealed class RecraftHost(Options options, string prefix) : IHost
{
    private readonly string _token = options.Get("token") ?? "recraft-demo-token";
    private readonly ConcurrentDictionary<string, byte[]> _files = new();

    public async Task HandleAsync(HttpListenerContext c)
    {
        string path = Http.Path(c);
        if (c.Request.HttpMethod == "GET" && path.StartsWith("files/") && _files.TryGetValue(path[6..], out var svg))
        {
            await Http.WriteBytesAsync(c, "image/svg+xml", svg);
            return;
        }
        if (c.Request.HttpMethod != "POST" || !path.EndsWith("images/generations"))
        {
            c.Response.StatusCode = 404;
            return;
        }
        if (Http.Bearer(c) != _token)
        {
            await Http.WriteJsonAsync(c, 401, new { code = "not_authenticated", message = "Invalid token" });
            return;
        }

        string prompt = (string?)(await Http.ReadJsonAsync(c))["prompt"] ?? "";
        if (string.IsNullOrWhiteSpace(prompt))
        {
            await Http.WriteJsonAsync(c, 400, new { code = "invalid_request", message = "O prompt está vazio." });
            return;
        }

        string name = $"{Guid.NewGuid():N}.svg";
        _files[name] = Encoding.UTF8.GetBytes(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\" viewBox=\"0 0 100 100\"><title>{SecurityElement.Escape(prompt)}</title><circle cx=\"50\" cy=\"50\" r=\"40\" fill=\"none\" stroke=\"black\"/></svg>");
        Console.WriteLine($"generated {name} for \"{prompt}\"");
        await Http.WriteJsonAsync(c, 200, new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { url = $"{prefix}files/{name}" } } });
    }
}

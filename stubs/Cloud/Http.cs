// Shared by the cloud stand-ins: the host contract, command-line options, JSON in and out, bearer checks.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cloud;

public interface IHost
{
    Task HandleAsync(HttpListenerContext context);
}

/// <summary>"--name value" pairs; a name may repeat (e.g. --user).</summary>
public sealed class Options(ILookup<string, string> values)
{
    public static Options Parse(string[] args) =>
        new(Enumerable.Range(0, args.Length / 2).ToLookup(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1]));

    public string? Get(string name) => values[name].LastOrDefault();

    public IEnumerable<string> All(string name) => values[name];
}

public static class Http
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The request path without the leading slash, e.g. "auth/login".</summary>
    public static string Path(HttpListenerContext c) => c.Request.Url!.AbsolutePath.TrimStart('/');

    public static async Task<JsonObject> ReadJsonAsync(HttpListenerContext c)
    {
        using var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8);
        string text = await reader.ReadToEndAsync();
        try
        {
            return JsonNode.Parse(text) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static async Task WriteJsonAsync(HttpListenerContext c, int status, object body)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        await c.Response.OutputStream.WriteAsync(bytes);
    }

    public static async Task WriteBytesAsync(HttpListenerContext c, string contentType, byte[] bytes, string? fileName = null)
    {
        c.Response.ContentType = contentType;
        if (fileName != null)
            c.Response.AddHeader("Content-Disposition", new ContentDispositionHeaderValue("attachment") { FileNameStar = fileName }.ToString());
        c.Response.ContentLength64 = bytes.Length;
        await c.Response.OutputStream.WriteAsync(bytes);
    }

    public static string? Bearer(HttpListenerContext c)
    {
        string? header = c.Request.Headers["Authorization"];
        return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : null;
    }

    private static readonly HttpClient Client = new();

    /// <summary>
    /// Resource hosts trust the sign-in stand-in: with --apolo &lt;url&gt; a bearer token is
    /// accepted only if users/me accepts it there. Without --apolo any non-blank token passes.
    /// </summary>
    public static async Task<bool> IsSignedInAsync(HttpListenerContext c, Options options)
    {
        string? token = Bearer(c);
        if (string.IsNullOrEmpty(token))
            return false;
        if (options.Get("apolo") is not { } apolo)
            return true;

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(apolo), "users/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Client.SendAsync(request);
        return response.IsSuccessStatusCode;
    }
}

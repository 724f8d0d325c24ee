// Stands in for the project API: GET project/<id>/file returns the project's SVG to a signed-in
// bearer (checked against the sign-in stand-in given by --apolo), 401 otherwise, 404 for an
// unknown id. Projects are the *.svg files of --dir (id = file name without .svg); without --dir
// there is one built-in project, id 142.
using System.Net;
using System.Text;

namespace Cloud.Projects;

public sealed class ProjectsHost(Options options) : IHost
{
    private const string BuiltIn = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40mm\" height=\"20mm\" viewBox=\"0 0 40 20\"><rect x=\"1\" y=\"1\" width=\"38\" height=\"18\" fill=\"none\" stroke=\"black\"/></svg>";

    public async Task HandleAsync(HttpListenerContext c)
    {
        string[] parts = Http.Path(c).Split('/');
        if (c.Request.HttpMethod != "GET" || parts.Length != 3 || parts[0] != "project" || parts[2] != "file")
        {
            c.Response.StatusCode = 404;
            return;
        }
        if (!await Http.IsSignedInAsync(c, options))
        {
            await Http.WriteJsonAsync(c, 401, new { error = "unauthorized" });
            return;
        }

        string id = Uri.UnescapeDataString(parts[1]);
        byte[]? svg = options.Get("dir") is { } dir
            ? (Path.GetFileName(id) == id && File.Exists(Path.Combine(dir, id + ".svg")) ? File.ReadAllBytes(Path.Combine(dir, id + ".svg")) : null)
            : (id == "142" ? Encoding.UTF8.GetBytes(BuiltIn) : null);
        if (svg == null)
        {
            c.Response.StatusCode = 404;
            return;
        }
        Console.WriteLine($"project {id} sent");
        await Http.WriteBytesAsync(c, "image/svg+xml", svg, $"Projeto {id}.svg");
    }
}

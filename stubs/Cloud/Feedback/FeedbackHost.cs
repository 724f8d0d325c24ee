// Stands in for the feedback function: POST feedback/submit takes a ticket from a signed-in bearer
// (checked against the sign-in stand-in given by --apolo), answers {issueKey, webUrl}, and keeps it;
// GET issues/<key> shows what was received. A blank summary or description gets a 400 naming the field.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace Cloud.Feedback;

public sealed class FeedbackHost(Options options, string prefix) : IHost
{
    private readonly ConcurrentDictionary<string, JsonObject> _issues = new();
    private int _next;

    public async Task HandleAsync(HttpListenerContext c)
    {
        string path = Http.Path(c);
        if (c.Request.HttpMethod == "GET" && path.StartsWith("issues/") && _issues.TryGetValue(path[7..], out var issue))
        {
            await Http.WriteJsonAsync(c, 200, issue);
            return;
        }
        if (c.Request.HttpMethod != "POST" || path != "feedback/submit")
        {
            c.Response.StatusCode = 404;
            return;
        }
        if (!await Http.IsSignedInAsync(c, options))
        {
            await Http.WriteJsonAsync(c, 401, new { message = "unauthorized" });
            return;
        }

        var body = await Http.ReadJsonAsync(c);
        foreach (string field in new[] { "summary", "description" })
        {
            if (string.IsNullOrWhiteSpace((string?)body[field]))
            {
                await Http.WriteJsonAsync(c, 400, new { field, message = $"O campo {field} é obrigatório." });
                return;
            }
        }

        string key = $"FB-{Interlocked.Increment(ref _next)}";
        _issues[key] = body;
        Console.WriteLine($"feedback {key} received: {(string?)body["type"]}: {(string?)body["summary"]}");
        await Http.WriteJsonAsync(c, 201, new { issueKey = key, webUrl = $"{prefix}issues/{key}" });
    }
}

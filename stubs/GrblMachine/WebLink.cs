// Stands in for the machine's ESP3D-style WiFi board on 127.0.0.1: HTTP on the web port
// (/machine/info, /command?commandText=, POST /upload, GET /SD/<path>) and the websocket on the
// websocket port, where the controller's own output (ok, error:N, status reports) goes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace GrblMachine;

public static class WebLink
{
    static readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> Sockets = new();

    public static WebApplication Start(Machine machine, Options opt)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Bound to loopback only, whereas the board itself is reached on its WiFi network
            // address.
            k.Listen(IPAddress.Loopback, opt.HttpPort);
            k.Listen(IPAddress.Loopback, opt.WsPort);
        });
        var app = builder.Build();
        app.UseWebSockets();
        machine.Broadcast += text => _ = SendAll(text);

        app.Use(async (ctx, next) =>
        {
            if (ctx.Connection.LocalPort != opt.WsPort) { await next(); return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            Sockets[ws] = new SemaphoreSlim(1, 1);
            var buffer = new byte[1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                    if ((await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType == WebSocketMessageType.Close)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception) { }
            finally { Sockets.TryRemove(ws, out _); }
        });

        app.MapGet("/machine/info", () => Results.Text(machine.Esp("[ESP571]").Text, "application/json"));

        // ESP commands answer in the body; controller lines answer on the websocket (body empty).
        app.MapGet("/command", async (string? commandText) =>
        {
            var command = commandText ?? "";
            if (command.TrimStart().StartsWith("[ESP", StringComparison.OrdinalIgnoreCase))
            {
                var (ok, text) = machine.Esp(command.Trim());
                return Results.Text(text, "text/plain", Encoding.UTF8, ok ? 200 : 500);
            }
            if (command is "?" or "!" or "~" or "\u0018" or "\u00a2")
            {
                if (machine.Realtime(command[0]) is { } reply) await SendAll(reply);
            }
            else
                foreach (var line in command.Split('\n'))
                    if (machine.Line(line) is { } answer)
                        await SendAll(answer + "\r\n");
            return Results.Text("", "text/plain");
        });

        app.MapPost("/upload", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // The "path" part comes with file name "/" too: only named files are stored.
            foreach (var file in form.Files.Where(f => Path.GetFileName(f.FileName.Replace('\\', '/')).Length > 0))
            {
                using var data = new MemoryStream();
                await file.CopyToAsync(data);
                machine.Sd.Write(Path.GetFileName(file.FileName.Replace('\\', '/')), data.ToArray());
            }
            return Results.Text(machine.Sd.Json(), "application/json");
        });

        app.MapGet("/SD/{**path}", (string path) =>
            machine.Sd.Bytes(path) is { } data ? Results.Bytes(data, "text/plain") : Results.NotFound());

        app.Start();
        return app;
    }

    static async Task SendAll(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        foreach (var (ws, gate) in Sockets)
        {
            await gate.WaitAsync();
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) { }
            finally { gate.Release(); }
        }
    }
}

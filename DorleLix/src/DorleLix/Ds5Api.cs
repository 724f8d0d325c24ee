using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Services;

namespace DorleLix;

/// <summary>
/// The program's local API, started with the desktop app and stopped when it exits. It listens only
/// on 127.0.0.1, on the port given by <see cref="PortVariable"/>, and answers every request with the
/// program's version. Without the variable no port is opened.
/// </summary>
public class Ds5Api
{
    public const string PortVariable = "DORLELIX_LOCAL_API_PORT";

    private HttpListener? _listener;

    public void Start()
    {
        if (_listener is not null || !int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var port))
            return;

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException)
        {
            // A port already in use leaves the API off; the app runs without it.
            return;
        }

        _listener = listener;
        _ = ServeAsync(listener);
    }

    public void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { versao = AppInfo.Version }));
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop closed the listener.
                return;
            }

            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }
}

// Stands in for the Apolo sign-in server (auth/login, auth/refresh, auth/logout, auth/forgot-password,
// users/me). It keeps users and sessions in memory and issues JWT-shaped access tokens carrying
// sub/iat/exp and NO features claim: it grants no account feature.
//   --user email:password:name   a user (repeatable; default demo@example.com:demo1234:Demo)
//   --access-ttl seconds         access token lifetime (default 900)
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cloud.Apolo;

/// <summary>
/// Routes GET users/me to an access-token lookup; any other non-POST request gets 404. POST bodies
/// are read as JSON before the path switch. Sessions are keyed by refresh token: login creates one,
/// and each login or refresh calls AuthJson, which overwrites the session's single access token and
/// its expiry. users/me scans the sessions for an unexpired match. Logout removes the session, so
/// its access token stops working at once. The signing key is new on every start, so tokens from an
/// earlier run are useless.
/// </summary>
public sealed class ApoloHost : IHost
{
    private sealed record User(string Id, string Email, string Password, string Name, DateTime CreatedAt);

    /// <summary>One signed-in session: a fixed refresh token and its one live access token.</summary>
    private sealed class Session(User user, string refreshToken)
    {
        public User User { get; } = user;
        public string RefreshToken { get; } = refreshToken;
        public string AccessToken { get; set; } = "";
        public DateTime AccessExpiresUtc { get; set; }
    }

    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Session> _byRefresh = new();
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly TimeSpan _accessTtl;

    public ApoloHost(Options options)
    {
        var users = options.All("user").DefaultIfEmpty("demo@example.com:demo1234:Demo");
        foreach (string spec in users)
        {
            string[] p = spec.Split(':', 3);
            _users[p[0]] = new User(Guid.NewGuid().ToString("N"), p[0], p[1], p.Length > 2 ? p[2] : p[0], DateTime.UtcNow);
        }
        _accessTtl = TimeSpan.FromSeconds(int.Parse(options.Get("access-ttl") ?? "900"));
    }

    public async Task HandleAsync(HttpListenerContext c)
    {
        string path = Http.Path(c);
        if (c.Request.HttpMethod == "GET" && path == "users/me")
        {
            Session? s = FindByAccessToken(Http.Bearer(c));
            await (s == null ? Unauthorized(c) : Http.WriteJsonAsync(c, 200, UserJson(s.User)));
            return;
        }
        if (c.Request.HttpMethod != "POST")
        {
            c.Response.StatusCode = 404;
            return;
        }

        var body = await Http.ReadJsonAsync(c);
        switch (path)
        {
            case "auth/login":
                string email = (string?)body["email"] ?? "", password = (string?)body["password"] ?? "";
                if (email.Length == 0 || password.Length == 0)
                {
                    await Http.WriteJsonAsync(c, 422, new { error = "Dados inválidos.", issues = new[] { new { path = email.Length == 0 ? "email" : "password", message = "Preencha e-mail e senha." } } });
                    return;
                }
                if (!_users.TryGetValue(email, out var user) || user.Password != password)
                {
                    await Http.WriteJsonAsync(c, 401, new { error = "E-mail ou senha incorretos." });
                    return;
                }
                var session = new Session(user, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
                _byRefresh[session.RefreshToken] = session;
                await Http.WriteJsonAsync(c, 200, AuthJson(session));
                return;

            case "auth/refresh":
                // The refresh token stays the same; the new access token retires the old one.
                if (!_byRefresh.TryGetValue((string?)body["refreshToken"] ?? "", out var renewing))
                {
                    await Unauthorized(c);
                    return;
                }
                await Http.WriteJsonAsync(c, 200, AuthJson(renewing));
                return;

            case "auth/logout":
                _byRefresh.TryRemove((string?)body["refreshToken"] ?? "", out _);
                c.Response.StatusCode = 204;
                return;

            case "auth/forgot-password":
                Console.WriteLine($"password reset requested for {(string?)body["email"]}");
                await Http.WriteJsonAsync(c, 200, new { message = "Se o e-mail informado existir, enviaremos instruções para redefinir a senha." });
                return;

            default:
                c.Response.StatusCode = 404;
                return;
        }
    }

    private Session? FindByAccessToken(string? token) =>
        string.IsNullOrEmpty(token) ? null
            : _byRefresh.Values.FirstOrDefault(s => s.AccessToken == token && s.AccessExpiresUtc > DateTime.UtcNow);

    private static Task Unauthorized(HttpListenerContext c) =>
        Http.WriteJsonAsync(c, 401, new { error = "Sessão expirada. Entre novamente." });

    private object AuthJson(Session s)
    {
        var now = DateTimeOffset.UtcNow;
        s.AccessToken = IssueToken(s.User.Id, now);
        s.AccessExpiresUtc = (now + _accessTtl).UtcDateTime;
        return new { token = s.AccessToken, refreshToken = s.RefreshToken, user = UserJson(s.User) };
    }

    /// <summary>header.payload.signature, base64url, HS256 over a key made at start.</summary>
    private string IssueToken(string subject, DateTimeOffset now)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string header = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        string payload = B64(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = subject,
            iat = now.ToUnixTimeSeconds(),
            exp = (now + _accessTtl).ToUnixTimeSeconds(),
            jti = Guid.NewGuid().ToString("N"),
        }));
        return $"{header}.{payload}.{B64(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes($"{header}.{payload}")))}";
    }

    private static object UserJson(User u) => new { id = u.Id, name = u.Name, email = u.Email, createdAt = u.CreatedAt, updatedAt = u.CreatedAt };
}

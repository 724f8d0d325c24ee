/*
 * Helpers for handing the app's session to the embedded portal page. One builds a key that
 * identifies a session, preferring the JWT subject. The other builds a JavaScript snippet that
 * publishes the token on a window global.
 */
using System;
using System.Text.Json;

namespace DorleLix.Modules.Shared.Services.Account;

/// <summary>
/// Single portal session transport contract used by every window/process that embeds the portal.
/// </summary>
public static class PortalSession
{
    public const string PortalUrl = "https://portal.vendor.example/";
    public const string RegisterUrl = "https://portal.vendor.example/register";
    public const string PortalOrigin = "https://portal.vendor.example";
    public const string SessionGlobal = "__TELRAVIK_SESSION__";

    public static string SessionKey(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return string.Empty;
        // Tokens that share a subject share a key, so sub 42 gives user:42. Without a subject, the
        // whole token is the key.
        var sub = JwtClaims.Read(token).Subject;
        return !string.IsNullOrEmpty(sub) ? $"user:{sub}" : $"token:{token}";
    }

    public static string BuildHandoffScript(string token, string appVersion)
    {
        var payload = new
        {
            app = "DorleLix",
            version = appVersion,
            token = string.IsNullOrWhiteSpace(token) ? (string?)null : token
        };
        var json = JsonSerializer.Serialize(payload);
        // Serializing gives a quoted, escaped JS string literal. The script sets the global only
        // when the page origin equals PortalOrigin, so other pages in the same view get nothing.
        var originLiteral = JsonSerializer.Serialize(PortalOrigin);
        // Braces are doubled because this is an interpolated verbatim string.
        return $@"(function () {{
  try {{
    if (window.location.origin !== {originLiteral}) return;
    window.{SessionGlobal} = {json};
  }} catch (e) {{
    console.error('DorleLix: falha ao entregar a sessao', e);
  }}
}})();";
    }
}

/*
 * Decides whether a WebSocket or HTTP API request may proceed by checking its browser Origin
 * header against an allow-list, or for WebSockets sent without an Origin, a desktop marker header
 * and an optional key. Both lists of allowed origins and the key come from environment variables,
 * read again on each call. The two public Try methods return a deny reason that is empty on
 * success.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace VelteDor.Gateway;

public static class GatewayClientAccess
{
    public const string DesktopClientHeader = "X-BradaZo-Client";
    public const string DesktopClientValue = "desktop";
    public const string DesktopClientKeyHeader = "X-BradaZo-Client-Key";

    private static readonly string[] DefaultWebOrigins =
    {
        "https://play.example",
        "https://www.play.example"
    };

    /// <summary>
    /// Entries are trimmed and empty ones dropped, so "a, ,b" yields ["a","b"]. When the variable
    /// is unset or blank, the shared default array itself is returned.
    /// </summary>
    public static string[] GetAllowedWebOrigins()
    {
        var configured = Environment.GetEnvironmentVariable("BRADAZO_ALLOWED_WEB_ORIGINS");
        if (string.IsNullOrWhiteSpace(configured))
        {
            return DefaultWebOrigins;
        }

        return configured
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static bool IsAllowedWebOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return false;
        }

        foreach (var allowed in GetAllowedWebOrigins())
        {
            // The incoming value is trimmed and matched case-insensitively, but otherwise must
            // equal an entry exactly, for example including or omitting a trailing slash.
            if (string.Equals(origin.Trim(), allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryAuthorizeWebSocket(HttpContext context, out string denyReason)
    {
        // Only the first Origin value counts. A present but unlisted Origin denies at once and
        // never falls through to the desktop credential check.
        var origin = context.Request.Headers.Origin.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(origin))
        {
            if (IsAllowedWebOrigin(origin))
            {
                denyReason = string.Empty;
                return true;
            }

            denyReason = "WebSocket Origin is not allowed.";
            return false;
        }

        if (TryAuthorizeDesktopClient(context))
        {
            denyReason = string.Empty;
            return true;
        }

        denyReason = "WebSocket requires a browser Origin or desktop client credentials.";
        return false;
    }

    public static bool TryAuthorizeHttpApi(HttpContext context, out string denyReason)
    {
        var origin = context.Request.Headers.Origin.FirstOrDefault();
        // Requests without an Origin header pass here. Only a present Origin has to be on the
        // list.
        if (string.IsNullOrWhiteSpace(origin))
        {
            denyReason = string.Empty;
            return true;
        }

        if (IsAllowedWebOrigin(origin))
        {
            denyReason = string.Empty;
            return true;
        }

        denyReason = "API Origin is not allowed.";
        return false;
    }

    private static bool TryAuthorizeDesktopClient(HttpContext context)
    {
        // The marker value is compared case-insensitively, but the key below is compared ordinally
        // and so is case-sensitive.
        var clientHeader = context.Request.Headers[DesktopClientHeader].FirstOrDefault();
        if (!string.Equals(clientHeader, DesktopClientValue, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var configuredKey = Environment.GetEnvironmentVariable("BRADAZO_DESKTOP_CLIENT_KEY");
        // With no key configured, the marker header alone authorizes the request.
        if (string.IsNullOrWhiteSpace(configuredKey))
        {
            return true;
        }

        var providedKey = context.Request.Headers[DesktopClientKeyHeader].FirstOrDefault();
        return string.Equals(providedKey, configuredKey, StringComparison.Ordinal);
    }
}

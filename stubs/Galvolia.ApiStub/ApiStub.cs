/*
 * STAND-IN for the Galvolia account/API service, for runs and tests on this machine. It is not the
 * real service: an in-memory ASP.NET Core server on the URL it is given, with no login page. The
 * authorize endpoint signs in the account named by login_hint (default "alice") and answers the
 * redirect URI with a code and the state. The token endpoint checks the PKCE S256 verifier and the
 * DPoP proof (ES256 signature over the proof's own key, method, URI and time) and binds the tokens
 * to the key's thumbprint. The API routes take a DPoP-bound access token and keep each account's
 * library and settings sync documents in memory.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;

namespace Galvolia.ApiStub;

public static class ApiStub
{
    public const string ClientId = "galvolia-desktop";

    /// <summary>The packages that an account can add to its library.</summary>
    public static readonly IReadOnlyDictionary<string, string> Catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Galvolia.Shapes"] = "Shapes",
        ["Galvolia.Materials"] = "Materials",
        ["Galvolia.Lighting"] = "Lighting",
    };

    public static WebApplication Create(string url, TimeSpan? accessTokenLifetime = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(new StubStore(accessTokenLifetime ?? TimeSpan.FromHours(1)));
        var app = builder.Build();

        app.MapGet("/api/auth/oauth2/authorize", (HttpContext context, StubStore store) =>
        {
            var query = context.Request.Query;
            string? redirectUri = query["redirect_uri"], challenge = query["code_challenge"], jkt = query["dpop_jkt"];
            if (query["client_id"] != ClientId || query["response_type"] != "code" || query["code_challenge_method"] != "S256"
                || string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(jkt))
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }
            string account = query["login_hint"] is { Count: > 0 } hint && !string.IsNullOrWhiteSpace(hint) ? hint.ToString() : "alice";
            string code = StubStore.NewToken();
            store.Codes[code] = new(account, challenge, jkt, redirectUri);
            string separator = redirectUri.Contains('?') ? "&" : "?";
            return Results.Redirect($"{redirectUri}{separator}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(query["state"].ToString())}");
        });

        app.MapPost("/api/auth/oauth2/token", async (HttpContext context, StubStore store) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (StubAuth.VerifyProof(context, null) is not { } jkt)
            {
                return Results.BadRequest(new { error = "invalid_dpop_proof" });
            }
            if (form["client_id"] != ClientId)
            {
                return Results.BadRequest(new { error = "invalid_client" });
            }
            string account;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    // A code is spent by its first valid use.
                    if (!store.Codes.TryGetValue(form["code"].ToString(), out var grant) || grant.RedirectUri != form["redirect_uri"]
                        || grant.Jkt != jkt || StubAuth.Hash(form["code_verifier"].ToString()) != grant.Challenge
                        || !store.Codes.TryRemove(form["code"].ToString(), out _))
                    {
                        return Results.BadRequest(new { error = "invalid_grant" });
                    }
                    account = grant.Account;
                    break;
                case "refresh_token":
                    // Refresh tokens rotate: the old one is spent.
                    if (!store.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner) || owner.Jkt != jkt
                        || !store.RefreshTokens.TryRemove(form["refresh_token"].ToString(), out _))
                    {
                        return Results.BadRequest(new { error = "invalid_grant", error_description = "Unknown or spent refresh token." });
                    }
                    account = owner.Account;
                    break;
                default:
                    return Results.BadRequest(new { error = "unsupported_grant_type" });
            }
            string accessToken = StubStore.NewToken(), refreshToken = StubStore.NewToken();
            store.AccessTokens[accessToken] = new(account, jkt, DateTimeOffset.UtcNow + store.AccessTokenLifetime);
            store.RefreshTokens[refreshToken] = new(account, jkt, DateTimeOffset.MaxValue);
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = accessToken,
                ["refresh_token"] = refreshToken,
                ["token_type"] = "DPoP",
                ["expires_in"] = Math.Max(1, (int)store.AccessTokenLifetime.TotalSeconds)
            });
        });

        app.MapGet("/api/v3/user", (HttpContext context) =>
            StubAuth.Authenticate(context) is { } account ? Results.Json(new { id = account, name = account }) : Results.Unauthorized());

        app.MapGet("/api/v3/library", (HttpContext context, StubStore store, int? start, int? count) =>
        {
            if (StubAuth.Authenticate(context) is not { } account) return Results.Unauthorized();
            var library = store.Library(account);
            lock (library)
            {
                return Results.Json(library.Skip(Math.Max(0, start ?? 0)).Take(Math.Clamp(count ?? 30, 0, 100))
                    .Select(name => new { package = new { name, displayName = Catalog[name] } }).ToArray());
            }
        });

        app.MapPost("/api/v3/library", async (HttpContext context, StubStore store) =>
        {
            if (StubAuth.Authenticate(context) is not { } account) return Results.Unauthorized();
            using var body = await JsonDocument.ParseAsync(context.Request.Body);
            string? requested = body.RootElement.TryGetProperty("name", out var value) ? value.GetString() : null;
            if (Catalog.Keys.FirstOrDefault(key => key.Equals(requested, StringComparison.OrdinalIgnoreCase)) is not { } name)
            {
                return Results.NotFound();
            }
            var library = store.Library(account);
            lock (library)
            {
                if (!library.Contains(name)) library.Add(name);
            }
            return Results.Json(new { package = new { name, displayName = Catalog[name] } });
        });

        app.MapDelete("/api/v3/library/{name}", (HttpContext context, StubStore store, string name) =>
        {
            if (StubAuth.Authenticate(context) is not { } account) return Results.Unauthorized();
            var library = store.Library(account);
            lock (library)
            {
                return library.RemoveAll(item => item.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0 ? Results.NoContent() : Results.NotFound();
            }
        });

        SettingsSyncRoutes.Map(app);
        // more routes
        return app;
    }
}

/// <summary>The stand-in's in-memory state, one per server.</summary>
public sealed class StubStore(TimeSpan accessTokenLifetime)
{
    public sealed record CodeGrant(string Account, string Challenge, string Jkt, string RedirectUri);
    public sealed record TokenGrant(string Account, string Jkt, DateTimeOffset Expires);

    public TimeSpan AccessTokenLifetime { get; } = accessTokenLifetime;
    public ConcurrentDictionary<string, CodeGrant> Codes { get; } = new();
    public ConcurrentDictionary<string, TokenGrant> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, TokenGrant> RefreshTokens { get; } = new();
    private readonly ConcurrentDictionary<string, List<string>> _libraries = new();

    public List<string> Library(string account) => _libraries.GetOrAdd(account, _ => []);

    /// <summary>The account's settings sync documents; tests change them as another install would.</summary>
    public Dictionary<string, SettingsSyncRoutes.Document> SettingsDocuments(string account) =>
        _settingsDocuments.GetOrAdd(account, _ => new(StringComparer.Ordinal));
    private readonly ConcurrentDictionary<string, Dictionary<string, SettingsSyncRoutes.Document>> _settingsDocuments = new();

    /// <summary>Ends an access token's life now, as the real service does when it expires.</summary>
    public void Expire(string accessToken)
    {
        if (AccessTokens.TryGetValue(accessToken, out var grant)) AccessTokens[accessToken] = grant with { Expires = DateTimeOffset.UtcNow };
    }

    public static string NewToken() => StubAuth.Encode(RandomNumberGenerator.GetBytes(32));
}

public static class StubAuth
{
    /// <summary>
    /// The account of a live access token sent as "Authorization: DPoP token" with a proof from the
    /// key it is bound to, for this method and URI, carrying the token's hash; else null.
    /// </summary>
    public static string? Authenticate(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("DPoP ", StringComparison.OrdinalIgnoreCase)) return null;
        string token = header[5..].Trim();
        var store = context.RequestServices.GetRequiredService<StubStore>();
        return store.AccessTokens.TryGetValue(token, out var grant) && grant.Expires > DateTimeOffset.UtcNow
               && VerifyProof(context, token) == grant.Jkt ? grant.Account : null;
    }

    /// <summary>
    /// Checks the request's DPoP proof and returns the thumbprint of the key that signed it, or
    /// null when the proof is missing, badly signed, or made for another method, URI or time.
    /// </summary>
    public static string? VerifyProof(HttpContext context, string? accessToken)
    {
        string[] parts = context.Request.Headers["DPoP"].ToString().Split('.');
        if (parts.Length != 3) return null;
        try
        {
            using var header = JsonDocument.Parse(Decode(parts[0]));
            using var payload = JsonDocument.Parse(Decode(parts[1]));
            var head = header.RootElement;
            var claims = payload.RootElement;
            var jwk = head.GetProperty("jwk");
            if (head.GetProperty("typ").GetString() != "dpop+jwt" || head.GetProperty("alg").GetString() != "ES256"
                || jwk.GetProperty("kty").GetString() != "EC" || jwk.GetProperty("crv").GetString() != "P-256")
            {
                return null;
            }
            string x = jwk.GetProperty("x").GetString()!, y = jwk.GetProperty("y").GetString()!;
            using var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = { X = Decode(x), Y = Decode(y) } });
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return null;
            }
            var request = context.Request;
            string uri = UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, request.Path);
            long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - claims.GetProperty("iat").GetInt64();
            bool athMatches = accessToken is null || (claims.TryGetProperty("ath", out var ath) && ath.GetString() == Hash(accessToken));
            if (claims.GetProperty("htm").GetString() != request.Method || claims.GetProperty("htu").GetString() != uri
                || age is < -60 or > 300 || !athMatches)
            {
                return null;
            }
            // The thumbprint hashes the required members in lexicographic order.
            return Hash(JsonSerializer.Serialize(new { crv = "P-256", kty = "EC", x, y }));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or CryptographicException)
        {
            return null;
        }
    }

    public static string Hash(string value) => Encode(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string value)
    {
        string base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}

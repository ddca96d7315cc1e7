/*
 * Drives desktop sign-in against the account service using the OAuth authorization-code flow with
 * PKCE and DPoP proof keys. CreateAuthorization builds the browser URL and returns the state,
 * verifier and freshly generated device key, which the caller must keep until the redirect
 * returns. ExchangeAsync then trades the returned code for tokens, and RefreshAsync renews them
 * with the key stored in the AuthResponse. Both go through TokenAsync, which tags the request with
 * the key and a token-request flag so NativeProofHandler can attach the proof. GetProfileAsync
 * sends the access token under the DPoP scheme, bound to the same key.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Galvolia.Api.Clients;
using Galvolia.Logging;
using Microsoft.Extensions.Logging;
using Refit;

namespace Galvolia.Api;

internal static class NativeOAuthClient
{
    /// <summary>
    /// Sent as client_id in the authorize URL and in both token forms, so all of them must carry
    /// the same value.
    /// </summary>
    internal const string ClientId = "galvolia-desktop";
    private static readonly ILogger s_logger = Log.CreateLogger(typeof(NativeOAuthClient));

    internal static string DeviceName(string machineName)
    {
        // Drops control characters and keeps at most 80 characters; a result that is empty or only
        // whitespace falls back to "Desktop".
        string value = new string(machineName.Where(c => !char.IsControl(c)).Take(80).ToArray());
        return string.IsNullOrWhiteSpace(value) ? "Desktop" : value;
    }

    public static NativeAuthorization CreateAuthorization(string origin, string redirectUri)
    {
        // State and verifier are 32 random bytes each, encoded as 43 base64url characters. The
        // verifier stays with the caller for the exchange, and only its SHA-256 hash goes into the
        // URL.
        string state = NativeProofKey.Encode(RandomNumberGenerator.GetBytes(32));
        string verifier = NativeProofKey.Encode(RandomNumberGenerator.GetBytes(32));
        // The device key is created before the redirect so its thumbprint can be bound through
        // dpop_jkt; the same key must later sign the token request.
        string privateKey = NativeProofKey.Create();
        var query = new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["response_type"] = "code",
            ["redirect_uri"] = redirectUri,
            ["scope"] = "galvolia:desktop offline_access",
            ["resource"] = $"{origin}/api",
            ["prompt"] = "consent",
            ["state"] = state,
            ["code_challenge"] = NativeProofKey.Hash(verifier),
            ["code_challenge_method"] = "S256",
            ["dpop_jkt"] = NativeProofKey.Thumbprint(privateKey),
            ["device_name"] = DeviceName(Environment.MachineName)
        };
        // Every key and value is percent-escaped. ExchangeAsync later reads the redirect URI,
        // verifier and key back from the returned NativeAuthorization.
        return new NativeAuthorization(new Uri($"{origin}/api/auth/oauth2/authorize?{string.Join('&', query.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"))}"), redirectUri, state, verifier, privateKey);
    }

    /// <summary>
    /// redirect_uri must equal the one in the authorize URL, and the verifier must hash to the
    /// code_challenge sent there.
    /// </summary>
    public static Task<AuthResponse> ExchangeAsync(HttpClient client, NativeAuthorization authorization, string code, CancellationToken ct) =>
        TokenAsync(
            client,
            authorization.PrivateKey,
            new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = ClientId,
                ["redirect_uri"] = authorization.RedirectUri,
                ["code"] = code,
                ["code_verifier"] = authorization.Verifier
            },
            ct);

    /// <summary>
    /// Throws before sending anything if the stored response has no device key, since the refresh
    /// has to be proven with the key the tokens were bound to.
    /// </summary>
    public static Task<AuthResponse> RefreshAsync(HttpClient client, AuthResponse response, CancellationToken ct) =>
        TokenAsync(
            client,
            response.DpopPrivateKey ?? throw new InvalidOperationException("Missing device key."),
            new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = ClientId,
                ["refresh_token"] = response.RefreshToken
            },
            ct);

    private static async Task<AuthResponse> TokenAsync(
        HttpClient client,
        string privateKey,
        Dictionary<string, string> form,
        CancellationToken ct)
    {
        // A relative path, resolved against the client's base address.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/oauth2/token");
        request.Content = new FormUrlEncodedContent(form);
        // NativeProofHandler reads both options. The key signs the proof, and the flag makes the
        // handler drop any Authorization header and leave out the ath claim.
        request.Options.Set(NativeProofHandler.ProofKey, privateKey);
        request.Options.Set(NativeProofHandler.TokenRequest, true);
        using HttpResponseMessage response = await client.SendAsync(request, ct).ConfigureAwait(false);
        // Only a refresh answered with 400 and error invalid_grant becomes an ApiException
        // carrying InvalidRefreshToken, which lets callers tell a revoked device from other
        // failures. Every other status falls through to EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.BadRequest && form["grant_type"] == "refresh_token"
            && await ReadInvalidGrantAsync(response, ct).ConfigureAwait(false) is { } description)
        {
            s_logger.LogWarning("The server rejected the refresh token: {Reason}", description);
            // ApiException.Create takes its content from this built response, so the error code
            // and message come from this body rather than the server's.
            using var rejectedResponse = new HttpResponseMessage(response.StatusCode)
            {
                Content = JsonContent.Create(
                    new ApiErrorResponse
                    {
                        ErrorCode = ApiErrorCode.InvalidRefreshToken,
                        Message = "The device authorization has expired or was revoked.",
                        DocumentationUrl = null
                    })
            };
            throw await ApiException.Create(
                    request, request.Method, rejectedResponse, GalvoliaApiApplication.RefitSettings)
                .ConfigureAwait(false);
        }

        // Non-400 failures, and 400s that are not invalid_grant, surface here as
        // HttpRequestException.
        response.EnsureSuccessStatusCode();
        using System.Text.Json.JsonDocument document =
            await System.Text.Json.JsonDocument.ParseAsync(
                    await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false),
                    cancellationToken: ct)
                .ConfigureAwait(false);
        System.Text.Json.JsonElement root = document.RootElement;
        // A missing property throws KeyNotFoundException and a wrong JSON type throws
        // InvalidOperationException, both before the checks below; a JSON null token becomes null
        // and is caught by the whitespace check.
        string accessToken = root.GetProperty("access_token").GetString()!;
        string refreshToken = root.GetProperty("refresh_token").GetString()!;
        double expiresIn = root.GetProperty("expires_in").GetDouble();
        // Rejects non-DPoP token types, empty tokens and any lifetime outside (0, 86400] seconds,
        // which also excludes NaN and infinity.
        if (root.GetProperty("token_type").GetString() != "DPoP" ||
            string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken) ||
            !double.IsFinite(expiresIn) || expiresIn is <= 0 or > 86400)
        {
            throw new InvalidOperationException("Invalid device authorization response.");
        }
        // Expiration is set 30 seconds before the server's deadline. For example, expires_in 3600
        // gives now plus 3570 s, and any value of 30 or less gives now. The key is stored with the
        // tokens so refresh and profile calls can sign with it.
        return new AuthResponse
        {
            Token = accessToken,
            RefreshToken = refreshToken,
            Expiration = DateTime.UtcNow.AddSeconds(Math.Max(0, expiresIn - 30)),
            DpopPrivateKey = privateKey
        };
    }

    /// <summary>
    /// Returns the error_description only when the body is a JSON object whose error is the string
    /// "invalid_grant"; it is empty if the description is absent. Any other body, including
    /// malformed JSON, gives null.
    /// </summary>
    private static async Task<string?> ReadInvalidGrantAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using System.Text.Json.JsonDocument document =
                await System.Text.Json.JsonDocument.ParseAsync(
                        await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false),
                        cancellationToken: ct)
                    .ConfigureAwait(false);
            System.Text.Json.JsonElement root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !root.TryGetProperty("error", out var error) ||
                error.ValueKind != System.Text.Json.JsonValueKind.String ||
                error.GetString() != "invalid_grant")
            {
                return null;
            }

            string description = root.TryGetProperty("error_description", out var value) &&
                                 value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()!
                : "";
            // For example, a 250-character description is cut to its first 200 characters.
            return description.Length <= 200 ? description : description[..200];
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static async Task<ProfileResponse> GetProfileAsync(
        HttpClient client,
        AuthResponse authentication,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v3/user");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "DPoP", authentication.Token);
        // A null key is stored as a null option, and the handler then looks up the key from the
        // current authentication whose token matches this one.
        request.Options.Set(NativeProofHandler.ProofKey, authentication.DpopPrivateKey);
        using HttpResponseMessage response = await client.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A body of JSON null throws instead of returning null.
        return await response.Content.ReadFromJsonAsync<ProfileResponse>(ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Missing profile response.");
    }
}

/*
 * Sits in the HTTP pipeline ahead of a transport client and adds a DPoP proof header to outgoing
 * requests. Each request is copied. The proof key comes from the ProofKey option or, for a DPoP
 * Authorization header, from the AuthResponse whose token matches: first the async-local scope
 * opened by EnterAuthenticationScope, then the currentAuthentication callback. Signed requests go
 * only to the configured origin's authority, and token requests are signed without an
 * Authorization header or token hash.
 */
using System.Net.Http.Headers;
using Galvolia.Api.Clients;

namespace Galvolia.Api;

internal sealed class NativeProofHandler(
    HttpClient transport,
    Func<AuthResponse?> currentAuthentication,
    Uri origin) : HttpMessageHandler
{
    internal static readonly HttpRequestOptionsKey<string> ProofKey = new("Galvolia.DPoP.PrivateKey");
    internal static readonly HttpRequestOptionsKey<bool> TokenRequest = new("Galvolia.OAuth.TokenRequest");
    /// <summary>
    /// Flows with the async context, so a scope entered before awaiting a request is seen by that
    /// call only, not by concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<AuthResponse?> s_requestAuthentication = new();

    internal static AuthResponse? CurrentAuthentication => s_requestAuthentication.Value;

    /// <summary>
    /// Disposing the returned scope restores the value seen on entry, so nested scopes should be
    /// disposed innermost first.
    /// </summary>
    internal static IDisposable EnterAuthenticationScope(AuthResponse? authentication)
    {
        AuthResponse? previous = s_requestAuthentication.Value;
        s_requestAuthentication.Value = authentication;
        return new AuthenticationScope(previous);
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The copy shares the caller's content; finally detaches it so disposing the clone leaves
        // the caller's content intact.
        using var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Content = request.Content,
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };
        foreach (var header in request.Headers) clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        // Options are copied under the same names, so the transport sees the same keys.
        foreach (var option in request.Options) clone.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
        try
        {
            bool tokenRequest = request.Options.TryGetValue(TokenRequest, out bool isToken) && isToken;
            request.Options.TryGetValue(ProofKey, out string? privateKey);
            // A request sent inside a scope without its own header carries the scope's token.
            if (!tokenRequest && clone.Headers.Authorization is null && s_requestAuthentication.Value is { } scoped)
                clone.Headers.Authorization = new AuthenticationHeaderValue("DPoP", scoped.Token);
            AuthenticationHeaderValue? authorization = clone.Headers.Authorization;
            // For ordinary DPoP-authorized requests, the scoped authentication is used when its
            // token matches, otherwise the callback's. An explicit ProofKey option takes
            // precedence, and having no key fails before anything is sent.
            if (!tokenRequest && authorization is not null
                && authorization.Scheme.Equals("DPoP", StringComparison.OrdinalIgnoreCase))
            {
                AuthResponse? authentication = s_requestAuthentication.Value;
                if (authentication?.Token != authorization.Parameter)
                {
                    authentication = currentAuthentication();
                }
                if (authentication is not null && authentication.Token == authorization.Parameter
                    && privateKey is null)
                {
                    privateKey = authentication.DpopPrivateKey;
                }
                if (privateKey is null)
                {
                    throw new InvalidOperationException("The device key for this token is unavailable.");
                }
            }
            if (privateKey is not null)
            {
                var uri = request.RequestUri ?? throw new InvalidOperationException("Missing request URI.");
                if (uri.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority))
                {
                    throw new InvalidOperationException("Device credentials cannot be sent to another server.");
                }
                if (tokenRequest)
                {
                    // Token requests carry no Authorization header, and their proof omits ath.
                    clone.Headers.Authorization = null;
                }
                string? accessToken = tokenRequest ? null : authorization?.Parameter;
                // Clears any DPoP header already present, so exactly one proof is sent.
                clone.Headers.Remove("DPoP");
                clone.Headers.TryAddWithoutValidation(
                    "DPoP", NativeProofKey.Sign(privateKey, request.Method, uri, accessToken));
            }
            // ResponseHeadersRead completes once headers arrive; the body is read later by the
            // caller.
            return await transport.SendAsync(
                    clone, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            clone.Content = null;
        }
    }

    private sealed class AuthenticationScope(AuthResponse? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes repeated Dispose calls restore the previous value only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                s_requestAuthentication.Value = previous;
                previous = null;
            }
        }
    }
}

namespace Galvolia.Api;

/// <summary>
/// What CreateAuthorization hands back for the browser step; the caller keeps it until the redirect
/// returns, then passes it to ExchangeAsync.
/// </summary>
internal sealed record NativeAuthorization(Uri Url, string RedirectUri, string State, string Verifier, string PrivateKey);

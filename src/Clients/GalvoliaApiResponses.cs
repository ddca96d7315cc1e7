/*
 * Requests and responses of the account/API service, bound to explicit JSON names. Each holds the
 * members that the code here reads or sends.
 */
using System.Text.Json.Serialization;

namespace Galvolia.Api.Clients;

/// <summary>
/// Tokens from the token endpoint, with the device key they are bound to; the key never leaves
/// this machine.
/// </summary>
internal sealed class AuthResponse
{
    /// <summary>
    /// With System.Text.Json, deserialization throws a JsonException when a required member is
    /// absent from the JSON.
    /// </summary>
    [JsonPropertyName("token")]
    public required string Token { get; init; }

    [JsonPropertyName("refreshToken")]
    public required string RefreshToken { get; init; }

    /// <summary>
    /// Expiration is not required, so a missing value reads as default(DateTime).
    /// </summary>
    [JsonPropertyName("expiration")]
    public DateTime Expiration { get; init; }

    /// <summary>
    /// JsonIgnore keeps the key out of both reading and writing, so it is present only when set by
    /// code that builds the instance.
    /// </summary>
    [JsonIgnore]
    public string? DpopPrivateKey { get; init; }
}

/// <summary>
/// As a record, ProfileResponse compares by value.
/// </summary>
internal sealed record ProfileResponse
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}

/// <summary>
/// InvalidRefreshToken is the zero value, so an error body without errorCode also reads as
/// InvalidRefreshToken.
/// </summary>
internal enum ApiErrorCode
{
    InvalidRefreshToken
}

internal sealed record ApiErrorResponse
{
    [JsonPropertyName("errorCode")]
    public ApiErrorCode ErrorCode { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("documentationUrl")]
    public string? DocumentationUrl { get; init; }
}

internal sealed record SimplePackageResponse
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; init; }
}

internal sealed record AcquirePackageRequest
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }
}

/// <summary>
/// The library entry wraps the package summary instead of holding the name directly.
/// </summary>
internal sealed record AcquirePackageResponse
{
    [JsonPropertyName("package")]
    public required SimplePackageResponse Package { get; init; }
}

internal sealed record PackageResponse
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; init; }
}

internal sealed record ReleaseResponse
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }
}

internal sealed record FileResponse
{
    [JsonPropertyName("url")]
    public required string Url { get; init; }
}

/// <summary>
/// Used and Limit default to 0 when absent, so a 0 limit cannot be told apart from a missing one.
/// </summary>
internal sealed record StorageUsageResponse
{
    [JsonPropertyName("used")]
    public long Used { get; init; }

    [JsonPropertyName("limit")]
    public long Limit { get; init; }
}

/// <summary>
/// LatestVersion is nullable and stays null when the service omits it.
/// </summary>
internal sealed record CheckForUpdatesResponse
{
    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; init; }
}

internal sealed record AppUpdateResponse
{
    [JsonPropertyName("url")]
    public string? Url { get; init; }
}

/// <summary>
/// RedirectUri carries the address that the service redirects to after the browser step.
/// </summary>
internal sealed record CreateAuthUriRequest
{
    [JsonPropertyName("redirectUri")]
    public required string RedirectUri { get; init; }
}

internal sealed record CreateAuthUriResponse
{
    [JsonPropertyName("uri")]
    public required string Uri { get; init; }
}

internal sealed record RefreshTokenRequest
{
    [JsonPropertyName("refreshToken")]
    public required string RefreshToken { get; init; }
}

/// <summary>
/// Code is the authorization code taken from that redirect.
/// </summary>
internal sealed record ExchangeRequest
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }
}

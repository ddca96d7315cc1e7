/*
 * Records that System.Text.Json maps to and from the developer service's JSON, each property bound
 * to an explicit JSON name. A release nests its translations, and the screenshots record wraps a
 * list of screenshot entries; initializers cover fields absent from a payload.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Refit;

namespace Galvolia.Api.Clients;

internal sealed record DeveloperScreenshotResponse
{
    /// <summary>
    /// Required members make deserialization throw when "id" is missing.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }
}

internal sealed record DeveloperPackageTranslationResponse
{
    [JsonPropertyName("lang")]
    public required string Lang { get; init; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; init; }

    [JsonPropertyName("shortDescription")]
    public string? ShortDescription { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }
}

internal sealed record DeveloperReleaseResponse
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }

    /// <summary>
    /// An omitted "title" leaves the empty string, while an explicit JSON null still yields null.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; init; } = "";

    [JsonPropertyName("targetVersion")]
    public string? TargetVersion { get; init; } = "";

    [JsonPropertyName("published")]
    public required bool Published { get; init; }

    /// <summary>
    /// Missing "hasFile" or "downloads" fall back to false and zero.
    /// </summary>
    [JsonPropertyName("hasFile")]
    public bool HasFile { get; init; }

    [JsonPropertyName("downloads")]
    public long Downloads { get; init; }

    /// <summary>
    /// Starts as an empty array, so a payload without "translations" still enumerates safely.
    /// </summary>
    [JsonPropertyName("translations")]
    public DeveloperReleaseTranslationResponse[] Translations { get; init; } = [];
}

internal sealed record DeveloperReleaseTranslationResponse
{
    [JsonPropertyName("lang")]
    public required string Lang { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }
}

internal sealed record DeveloperPackageIconResponse
{
    [JsonPropertyName("iconUrl")]
    public required string IconUrl { get; init; }
}

internal sealed record DeveloperScreenshotsResponse
{
    [JsonPropertyName("screenshots")]
    public DeveloperScreenshotResponse[] Screenshots { get; init; } = [];
}

internal sealed record CreateDeveloperPackageRequest
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// A null audience drops the key entirely rather than sending "audience": null.
    /// </summary>
    [JsonPropertyName("audience")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Audience { get; init; }
}

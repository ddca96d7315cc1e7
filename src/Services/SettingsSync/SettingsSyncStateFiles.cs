/*
 * Mutable classes serialized with System.Text.Json hold the persisted sync state, the outbox of
 * pending entries, this machine's identity, cached documents and suggested packages, while the
 * records carry environment details and their package lists. The outbox keeps one in-memory list
 * but writes it as two JSON arrays, split by whether an entry has an environment id, and rebuilds
 * the list when read.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Galvolia.Configuration;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed class SettingsSyncStateFile
{
    public bool Enabled { get; set; }

    public string? AccountId { get; set; }

    public string? EnvironmentId { get; set; }

    public SettingsSyncStopReason? StopReason { get; set; }

    public DateTimeOffset? LastSyncAt { get; set; }

    public SettingsSyncErrorKind? LastError { get; set; }

    public string? LastErrorDocument { get; set; }

    /// <summary>
    /// Document keys compare ordinally, so keys differing only in case stay separate.
    /// </summary>
    public Dictionary<string, SettingsSyncDocumentState> Documents { get; set; } =
        new(StringComparer.Ordinal);

    public List<string> SplitKeys { get; set; } = [];
}

internal sealed class SettingsSyncDocumentState
{
    public bool Enabled { get; set; }

    public long? Revision { get; set; }

    public SettingsSyncErrorKind? StopReason { get; set; }

    public int PartsTooLarge { get; set; }

    public int PartsOverLimit { get; set; }
}

internal sealed class SettingsSyncOutboxFile
{
    public string? AccountId { get; set; }

    public long NextSequence { get; set; } = 1;

    /// <summary>
    /// This view holds the Entries without an environment id; its setter appends rather than
    /// replaces, so each deserialization adds these entries to whatever Entries already holds.
    /// </summary>
    [JsonPropertyName("entries")]
    public IEnumerable<SettingsSyncOutboxEntry> OwnEntries
    {
        get => Entries.Where(entry => entry.EnvironmentId is null);
        set => Entries.AddRange(value.Where(entry => entry.EnvironmentId is null));
    }

    /// <summary>
    /// This is the counterpart view for entries with an environment id; together with OwnEntries it
    /// partitions Entries, so each entry is written exactly once.
    /// </summary>
    [JsonPropertyName("otherEnvironmentEntries")]
    public IEnumerable<SettingsSyncOutboxEntry> OtherEnvironmentEntries
    {
        get => Entries.Where(entry => entry.EnvironmentId is not null);
        set => Entries.AddRange(value.Where(entry => entry.EnvironmentId is not null));
    }

    /// <summary>
    /// JSON reaches this in-memory list only through the two views above.
    /// </summary>
    [JsonIgnore]
    public List<SettingsSyncOutboxEntry> Entries { get; set; } = [];
}

internal sealed class SettingsSyncEnvironmentFile
{
    public string Id { get; set; } = "";

    public string MachineName { get; set; } = "";

    public string Os { get; set; } = "";

    public string HomePath { get; set; } = "";

    public string? MachineIdHash { get; set; }

    public string Name { get; set; } = "";
}

internal sealed class SettingsSyncCachedDocument
{
    public long Revision { get; set; }

    /// <summary>
    /// It starts as an empty object, so a new cache holds no content.
    /// </summary>
    public JsonObject Content { get; set; } = [];
}

internal sealed record SettingsSyncEnvironmentInfo(
    string Id,
    string Name,
    string Os,
    string ClientVersion,
    DateTimeOffset? RegisteredAt,
    DateTimeOffset? LastSyncAt,
    bool IsThisEnvironment)
{
    public IReadOnlyList<SettingsSyncEnvironmentPackage> Packages { get; init; } =
        Array.Empty<SettingsSyncEnvironmentPackage>();
}

internal sealed record SettingsSyncEnvironmentPackage(string Name, string Version);

internal sealed class SettingsSyncSuggestedPackagesFile
{
    public Dictionary<string, List<string>> Accounts { get; set; } =
        new(StringComparer.Ordinal);
}

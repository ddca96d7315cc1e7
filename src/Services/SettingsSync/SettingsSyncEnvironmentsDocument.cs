/*
 * Reads and updates the "environments" object of the shared document, keyed by environment id,
 * where each entry holds name, os, clientVersion, registeredAt, lastSyncAt and a packages array.
 * Upsert creates missing objects, writes a string only when it differs, sets registeredAt once,
 * refreshes lastSyncAt on touch or after TouchInterval, and replaces packages only when the sorted
 * list differs. Read maps entries back to SettingsSyncEnvironmentInfo with defaults, skips
 * non-object entries and flags the entry whose id equals the given id. Contains and Remove return
 * false when the environments object is missing.
 */
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// Per-environment entries of the environments document.
internal static class SettingsSyncEnvironmentsDocument
{
    public const string DocumentName = "environments";
    private const string EnvironmentsProperty = "environments";
    private const string PackagesProperty = "packages";

    // Within this interval an upsert without touch leaves lastSyncAt as it is.
    internal static readonly TimeSpan TouchInterval = TimeSpan.FromHours(1);

    public static bool Contains(JsonObject content, string environmentId)
    {
        return content[EnvironmentsProperty] is JsonObject environments && environments.ContainsKey(environmentId);
    }

    /// A registeredAt already present is kept.
    public static void Upsert(
        JsonObject content,
        SettingsSyncEnvironmentFile environment,
        string clientVersion,
        DateTimeOffset now,
        bool touch,
        IReadOnlyList<SettingsSyncEnvironmentPackage>? packages)
    {
        var entry = SettingsSyncDocument.GetOrAddObject(
            SettingsSyncDocument.GetOrAddObject(content, EnvironmentsProperty),
            environment.Id);
        SetIfChanged(entry, "name", environment.Name);
        SetIfChanged(entry, "os", environment.Os);
        SetIfChanged(entry, "clientVersion", clientVersion);

        // A registeredAt that is missing or does not read as a DateTimeOffset is overwritten with
        // now.
        if (ReadTime(entry, "registeredAt") is null)
        {
            entry["registeredAt"] = now;
        }

        // Without touch, lastSyncAt is only refreshed once it is missing or older than the interval.
        if (touch || ReadTime(entry, "lastSyncAt") is not { } touched || now - touched >= TouchInterval)
        {
            entry["lastSyncAt"] = now;
        }

        // null keeps the stored packages.
        if (packages is null)
        {
            return;
        }

        // The sorted input is compared with the stored array as read, by record equality, so the
        // same packages in a different order cause no write, while a stored unsorted array is
        // rewritten in sorted order.
        var sorted = Order(packages);
        if (!ReadPackages(entry).AsSpan().SequenceEqual(sorted))
        {
            // The whole array is replaced, not merged.
            entry[PackagesProperty] = new JsonArray([.. sorted.Select(package => new JsonObject
            {
                ["name"] = package.Name,
                ["version"] = package.Version,
            })]);
        }
    }

    public static bool Remove(JsonObject content, string environmentId)
    {
        return content[EnvironmentsProperty] is JsonObject environments && environments.Remove(environmentId);
    }

    public static IReadOnlyList<SettingsSyncEnvironmentInfo> Read(
        JsonObject? content, string? thisEnvironmentId)
    {
        if (content?[EnvironmentsProperty] is not JsonObject environments)
        {
            return [];
        }

        var result = new List<SettingsSyncEnvironmentInfo>();
        foreach (var (id, node) in environments)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            result.Add(new SettingsSyncEnvironmentInfo(
                Id: id,
                Name: ReadString(entry, "name") ?? id,
                Os: ReadString(entry, "os") ?? "",
                ClientVersion: ReadString(entry, "clientVersion"),
                RegisteredAt: ReadTime(entry, "registeredAt"),
                LastSyncAt: ReadTime(entry, "lastSyncAt"),
                IsThisEnvironment: id == thisEnvironmentId)
            {
                Packages = ReadPackages(entry),
            });
        }

        return result;
    }

    // Sorted by name, then version; of names differing only in case the first is kept.
    private static SettingsSyncEnvironmentPackage[] Order(
        IReadOnlyList<SettingsSyncEnvironmentPackage> packages)
    {
        var result = new List<SettingsSyncEnvironmentPackage>();
        // Blank names are dropped. For example, (b,1), (A,2), (a,1), (a,2) sorts to A 2, a 1, a 2,
        // b 1, because "A" sorts before "a" ordinally, and keeps A 2 and b 1. For one exact name
        // listed twice, the ordinally lowest version is kept.
        foreach (var package in packages
            .Where(package => !string.IsNullOrWhiteSpace(package.Name))
            .OrderBy(package => package.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(package => package.Name, StringComparer.Ordinal)
            .ThenBy(package => package.Version, StringComparer.Ordinal))
        {
            if (result.Count == 0 || !StringComparer.OrdinalIgnoreCase.Equals(result[^1].Name, package.Name))
            {
                result.Add(package);
            }
        }

        return [.. result];
    }

    private static SettingsSyncEnvironmentPackage[] ReadPackages(JsonObject entry)
    {
        if (entry[PackagesProperty] is not JsonArray packages)
        {
            return [];
        }

        var result = new List<SettingsSyncEnvironmentPackage>();
        foreach (var node in packages)
        {
            if (node is not JsonObject item)
            {
                continue;
            }

            var name = ReadString(item, "name");
            // Items with a missing or empty name are skipped, and a missing version becomes "".
            if (name is { Length: > 0 })
            {
                result.Add(new SettingsSyncEnvironmentPackage(name, ReadString(item, "version") ?? ""));
            }
        }

        return [.. result];
    }

    private static void SetIfChanged(JsonObject entry, string name, string value)
    {
        // A stored value that is not a string reads as null and so is always replaced.
        if (ReadString(entry, name) != value)
        {
            entry[name] = value;
        }
    }

    private static string? ReadString(JsonObject entry, string name)
    {
        return entry[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    }

    private static DateTimeOffset? ReadTime(JsonObject entry, string name)
    {
        // A value that does not convert to DateTimeOffset reads as null.
        return entry[name] is JsonValue value && value.TryGetValue(out DateTimeOffset time) ? time : null;
    }
}

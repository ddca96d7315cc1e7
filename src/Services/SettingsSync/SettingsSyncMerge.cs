/*
 * Immutable records for a settings merge: the merging environment and enable choice, the keys
 * applied, and one key's per-environment values with a fallback default.
 */
using System.Text.Json.Nodes;
using Galvolia.Configuration;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed record SettingsSyncMergeContext(
    string EnvironmentId,
    SettingsSyncEnableChoice? EnableChoice = null)
{
    public IReadOnlySet<string> Environments { get; init; }

    public bool IsEnabling => EnableChoice == SettingsSyncEnableChoice.Enable;
}

internal sealed record SettingsSyncApplyResult(IReadOnlyList<string> AppliedKeys)
{
    public static SettingsSyncApplyResult None { get; } = new(Array.Empty<string>());
}

internal sealed record SettingsSyncKeyValues(
    string Key,
    SettingSyncScope Scope,
    string ThisEnvironmentId,
    bool HasDefault,
    JsonNode? Default,
    IReadOnlyDictionary<string, JsonNode?> EnvironmentValues)
{
    public bool HasOwnValue => EnvironmentValues.ContainsKey(ThisEnvironmentId);

    /// <summary>
    /// An entry for the environment wins even if it is null; otherwise Default is given and
    /// HasDefault decides the result, so values {A: 3} with default 1 give 3 for A and 1 for B.
    /// </summary>
    public bool TryGetEffectiveValue(string environmentId, out JsonNode? value)
    {
        if (EnvironmentValues.TryGetValue(environmentId, out var environmentValue))
        {
            value = environmentValue;
            return true;
        }

        value = Default;
        return HasDefault;
    }
}

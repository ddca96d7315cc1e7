/*
 * Records for local settings changes, outbox entries ordered by Sequence, and single slotted
 * writes; when serialized with System.Text.Json, an outbox entry drops EnvironmentId if it is
 * null.
 */
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// Removed defaults to false, so a change counts as a write unless marked; Value can still be null.
/// </summary>
internal sealed record SettingsSyncLocalChange(string Key, JsonNode? Value, bool Removed = false);

/// <param name="Sequence">
/// The order within the queue.
/// </param>
/// <param name="EnvironmentId">
/// The environment id at the time the entry was queued; left out of the JSON when there is none.
/// </param>
internal sealed record SettingsSyncOutboxEntry(
    string Document,
    string Key,
    SettingsSyncSlot Slot,
    JsonNode? Value,
    bool Removed,
    long Sequence,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? EnvironmentId = null);

/// <summary>
/// One settings write.
/// </summary>
internal readonly record struct SettingsSyncWrite(
    string Key,
    SettingsSyncSlot Slot,
    JsonNode? Value,
    bool Removed = false,
    string? EnvironmentId = null);

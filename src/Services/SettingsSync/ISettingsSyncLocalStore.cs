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
/// 큐 내부 순서.
/// </param>
/// <param name="EnvironmentId">
/// 큐에 들어간 시점의 환경ID. 비어 있으면 직렬화하지 않는다.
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
/// 설정 쓰기 하나.
/// </summary>
internal readonly record struct SettingsSyncWrite(
    string Key,
    SettingsSyncSlot Slot,
    JsonNode? Value,
    bool Removed = false,
    string? EnvironmentId = null);

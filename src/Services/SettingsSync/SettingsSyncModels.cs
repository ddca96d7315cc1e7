/*
 * Settings sync state as an immutable record: a required kind with optional sync time, error
 * details, stop reason, enabled documents and counts of items kept on this device.
 */
namespace Galvolia.Api.Services.SettingsSync;

internal sealed record SettingsSyncStatus(
    SettingsSyncStatusKind Kind,
    DateTimeOffset? LastSyncAt = null,
    SettingsSyncErrorKind? Error = null,
    string? ErrorDocument = null,
    SettingsSyncStopReason? StopReason = null,
    IReadOnlyList<string>? EnabledDocuments = null)
{
    /// <summary>
    /// One shared instance; every field but Kind stays null.
    /// </summary>
    public static SettingsSyncStatus Off { get; } = new(SettingsSyncStatusKind.Off);

    /// <summary>
    /// Set only through an initializer or a with-expression, never by the constructor.
    /// </summary>
    public SettingsSyncPartsLeftLocal? PartsLeftLocal { get; init; }
}

/// <param name="Document">설정 문서 키.</param>
/// <param name="TooLarge">값 자체가 단일 슬롯보다 큰 항목 수.</param>
/// <param name="OverLimit">문서 용량 한도로 배치되지 못한 항목 수.</param>
internal sealed record SettingsSyncPartsLeftLocal(string Document, int TooLarge, int OverLimit);

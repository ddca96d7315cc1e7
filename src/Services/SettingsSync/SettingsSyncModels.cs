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

/// <param name="Document">The settings document key.</param>
/// <param name="TooLarge">How many items have a value that alone is larger than one slot.</param>
/// <param name="OverLimit">How many items could not be placed because of the document's size limit.</param>
internal sealed record SettingsSyncPartsLeftLocal(string Document, int TooLarge, int OverLimit);

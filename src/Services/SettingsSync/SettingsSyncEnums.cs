/*
 * Declares the internal enums that settings sync passes around, with no logic of their own. Each
 * member takes its declaration-order integer, starting at zero, so an unassigned field of any of
 * these types reads as its first member.
 */
namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// A sync slot — one unit of sync on the server.
/// </summary>
internal enum SettingsSyncSlot
{
    /// <summary>
    /// Being zero, Default is what an uninitialised SettingsSyncSlot holds.
    /// </summary>
    Default,

    Environment,

    Every,
}

/// <summary>Why a settings file could not be used.</summary>
internal enum SettingsSyncFileError
{
    NotSettingsFile,

    NewerFormat,

    Malformed,

    /// <summary>
    /// This is a separate type from SettingsSyncErrorKind.TooLarge, so one cannot be assigned to
    /// the other without a cast.
    /// </summary>
    TooLarge,
}

/// <summary>
/// The coarse state of sync that the UI renders.
/// </summary>
internal enum SettingsSyncStatusKind
{
    /// <summary>
    /// Being zero, Off is what a status that was never assigned shows.
    /// </summary>
    Off,

    SignedOut,

    Idle,

    Syncing,

    Failed,

    /// <summary>
    /// SettingsSyncStopReason gives the cause.
    /// </summary>
    Stopped,
}

/// <summary>
/// Why sync <see cref="SettingsSyncStatusKind.Stopped"/>s.
/// </summary>
internal enum SettingsSyncStopReason
{
    CloudDataDeleted,

    EnvironmentRemoved,
}

/// <summary>
/// A typed failure a sync operation completes with.
/// </summary>
internal enum SettingsSyncErrorKind
{
    /// <summary>
    /// Being zero, Unknown is what default(SettingsSyncErrorKind) reports.
    /// </summary>
    Unknown,

    /// <summary>No connection detected / the server could not be reached.</summary>
    Offline,

    /// <summary>The server answered with an error or a malformed response.</summary>
    ServerError,

    /// <summary>No valid session.</summary>
    SignedOut,

    /// <summary>A concurrent edit from another device.</summary>
    Conflict,

    /// <summary>A document over the size cap.</summary>
    TooLarge,

    /// <summary>The account's document count is exhausted.</summary>
    DocumentLimitReached,

    /// <summary>
    /// The document's schema version, or the API version the server requires, is newer
    /// than this client supports.
    /// </summary>
    UnsupportedSchema,
}

/*
 * The small types that settings sync passes between the service, its documents and the server:
 * the choice made when sync is turned on, the edit scope, a server document and its listing, the
 * typed failure, the context of a file import, and the interfaces of the server, the package
 * source and the documents that go to a file.
 */
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>How this install's settings meet the cloud's when sync is turned on.</summary>
internal enum SettingsSyncEnableChoice
{
    /// <summary>Merge: the cloud's values win where both hold one.</summary>
    Enable,

    /// <summary>This install's values replace the cloud's.</summary>
    ReplaceCloud,
}

/// <summary>Which slot a change made in the Settings dialog goes to.</summary>
internal enum SettingsSyncEditScope
{
    Auto,

    AllEnvironments,

    ThisEnvironment,
}

internal sealed record SettingsSyncDocumentInfo(string Name, long Revision);

internal sealed record SettingsSyncRemoteDocument(long Revision, JsonObject Content);

internal sealed record SettingsSyncFileImportContext(bool SameEnvironment, bool SameOs);

internal sealed class SettingsSyncException(SettingsSyncErrorKind kind, string? document = null, Exception? innerException = null)
    : Exception($"Settings sync failed: {kind}{(document is null ? "" : $" ({document})")}.", innerException)
{
    public SettingsSyncErrorKind Kind { get; } = kind;

    public string? Document { get; } = document;
}

/// <summary>The account's documents on the server; a put names the revision it was based on.</summary>
internal interface ISettingsSyncServer
{
    Task<IReadOnlyList<SettingsSyncDocumentInfo>> ListAsync(CancellationToken cancellationToken);

    /// <returns><see langword="null"/> when the document does not exist.</returns>
    Task<SettingsSyncRemoteDocument?> GetAsync(string name, CancellationToken cancellationToken);

    /// <returns>The new revision.</returns>
    /// <exception cref="SettingsSyncException">Conflict when the base revision is not the current one.</exception>
    Task<long> PutAsync(string name, long? baseRevision, JsonObject content, CancellationToken cancellationToken);

    Task DeleteAsync(string name, CancellationToken cancellationToken);
}

internal interface ISettingsSyncPackageSource
{
    IReadOnlyList<SettingsSyncEnvironmentPackage>? GetInstalled();

    Task<IReadOnlyCollection<string>> GetLibraryAsync(string accountId, CancellationToken cancellationToken);
}

internal interface ISettingsSyncFileDocument
{
    JsonObject? ExportToFile();

    bool IsFilePart(JsonObject part);

    IReadOnlyList<SettingsSyncLocalChange>? ImportFromFile(JsonObject part, SettingsSyncFileImportContext context);
}

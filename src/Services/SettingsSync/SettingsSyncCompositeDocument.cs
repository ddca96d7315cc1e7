/*
 * Defines documents that sync themselves through a SettingsSyncCompositeSession rather than
 * through the ordinary pipeline. The ordinary steps are sealed into no-ops: capture yields an
 * empty object, apply does nothing and merge throws. SyncAsync reads and writes the document and
 * its prefixed part documents through the session, and records the agreed state with WriteSynced.
 * Subclasses call OnLocalChangeSuspected when they cannot name a changed key.
 */
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// A document that syncs itself instead of going through the ordinary capture, merge and apply steps.
///
/// <para>Its part documents all start with <see cref="PartPrefix"/>.</para>
/// </summary>
internal abstract class SettingsSyncCompositeDocument : SettingsSyncDocument
{
    /// <summary>The name prefix every one of this document's part documents starts with.</summary>
    public abstract string PartPrefix { get; }

    /// <summary>Whether something this document watches changed and a sync is due.</summary>
    public abstract bool HasLocalChanges();

    /// <summary>Reconciles the server with the local state.</summary>
    public abstract Task<SettingsSyncCompositeResult> SyncAsync(
        SettingsSyncCompositeSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Raised when a local change may have happened that cannot be attributed to a specific key.
    /// </summary>
    public event Action<SettingsSyncCompositeDocument>? LocalChangeSuspected;

    /// <summary>
    /// A new empty object is returned on each call, so the ordinary capture step sees no keys for
    /// this document.
    /// </summary>
    public sealed override JsonObject CaptureLocal() => [];

    /// <exception cref="NotSupportedException">Always; the document syncs itself.</exception>
    public sealed override JsonObject Merge(JsonObject cloud, JsonObject local, IReadOnlyList<SettingsSyncOutboxEntry> pending, SettingsSyncMergeContext context)
        => throw new NotSupportedException($"{Name} syncs itself.");

    /// <summary>
    /// Nothing is applied through the ordinary path, and keep is ignored.
    /// </summary>
    public sealed override SettingsSyncApplyResult Apply(JsonObject content, SettingsSyncMergeContext context, IReadOnlySet<string> keep)
        => SettingsSyncApplyResult.None;

    /// <summary>
    /// The null-conditional invoke makes raising the event safe when nothing has subscribed.
    /// </summary>
    protected void OnLocalChangeSuspected()
        => LocalChangeSuspected?.Invoke(this);
}

/// <summary>The server as one self-syncing document sees it.</summary>
internal abstract class SettingsSyncCompositeSession
{
    /// <summary>The user's choice made when sync was enabled, if any.</summary>
    public abstract SettingsSyncEnableChoice? EnableChoice { get; }

    public abstract Task<SettingsSyncRemoteDocument> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Writes the document itself.</summary>
    public abstract Task<long> WriteAsync(long? baseRevision, JsonObject content, CancellationToken cancellationToken);

    /// <summary>
    /// Parts are addressed by full name and carry their own revisions, separate from the document's
    /// own revision.
    /// </summary>
    public abstract Task<SettingsSyncRemoteDocument> ReadPartAsync(string name, CancellationToken cancellationToken);
    public abstract Task<long> WritePartAsync(string name, long? baseRevision, JsonObject content, CancellationToken cancellationToken);
    public abstract Task DeletePartAsync(string name, CancellationToken cancellationToken);

    /// <summary>What was last agreed with the server for this document.</summary>
    public abstract JsonObject ReadSynced();

    /// <summary>
    /// Stores the revision and content along with counts of parts that were too large or over a
    /// limit.
    /// </summary>
    public abstract void WriteSynced(long revision, JsonObject content, int partsTooLarge, int partsOverLimit);

    public abstract void EnsureCurrent();
}

/// <summary>What one attempt at a composite document accomplished.</summary>
internal readonly record struct SettingsSyncCompositeResult(long Revision, bool Applied);

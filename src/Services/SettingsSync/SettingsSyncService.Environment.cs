/*
 * Gives a cycle its checks and commits, and lets the Settings dialog read and edit another
 * environment's settings. Revisions listed by the server are compared with the ones this process
 * applied, so a document whose revision is already here can be skipped; MarkApplied records a
 * revision only for the same account and the same count of local sources. Commit removes the sent
 * outbox entries and writes the merged copy, its revision and the split keys in one store lock,
 * while StopDocument turns one document off and drops its pending entries. Edit sessions read
 * through ReadEnvironmentValues and record through TryRecordForEnvironment, which stamps each
 * write with the edited environment.
 */
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    private SettingsSyncEnvironmentFile EnvironmentSnapshot()
    {
        lock (_gate)
        {
            // A copy taken under _gate, so its name cannot change halfway through being read.
            return new SettingsSyncEnvironmentFile
            {
                Id = _environment.Id,
                MachineName = _environment.MachineName,
                MachineIdHash = _environment.MachineIdHash,
                Os = _environment.Os,
                HomePath = _environment.HomePath,
                Name = _environment.Name,
            };
        }
    }

    /// <summary>
    /// Forgets the applied revisions and publishes the status.
    /// </summary>
    private void OnCannotSync()
    {
        ForgetAppliedRevisions();
        PublishStatus();
    }

    private static async Task<Dictionary<string, long>> ListRevisionsAsync(SettingsSyncAccount account, CancellationToken cancellationToken)
    {
        Dictionary<string, long> listed = new(StringComparer.Ordinal);
        // A name listed twice keeps its last revision.
        foreach (SettingsSyncDocumentInfo info in await account.Server.ListAsync(cancellationToken).ConfigureAwait(false))
            listed[info.Name] = info.Revision;
        return listed;
    }

    /// <summary>
    /// Whether the document's revision, as the listing reported it, is exactly what this process
    /// already applied.
    /// </summary>
    private bool IsAppliedRevision(string document, IReadOnlyDictionary<string, long> listed)
    {
        // Example: listed revision 7 with 7 applied counts as applied; 6 applied, none applied, or
        // a document that is not listed does not.
        if (!listed.TryGetValue(document, out long revision))
            return false;

        lock (_gate)
        {
            return _appliedRevisions.TryGetValue(document, out long applied) && applied == revision;
        }
    }

    private void MarkApplied(SettingsSyncAccount account, string document, long revision, int? localSources = null)
    {
        lock (_gate)
        {
            // A revision read for an account that has since changed is not recorded.
            if (Volatile.Read(in _account)?.Id != account.Id)
                return;
            // A source added since the count was taken has not seen this revision.
            if (localSources is not null
                && localSources != _localSources.GetValueOrDefault(document))
                return;

            // Example: a count taken as 1, with a source added since that makes it 2, leaves the
            // revision unrecorded, so the next cycle applies it again.
            _appliedRevisions[document] = revision;
        }
    }

    private bool CanSkipEnvironments(IReadOnlyDictionary<string, long> listed)
    {
        // Skipping needs the listed revision to be both applied here and the one in the cached
        // copy.
        if (!IsAppliedRevision(document: SettingsSyncEnvironmentsDocument.DocumentName, listed))
            return false;

        SettingsSyncCachedDocument? document = _store.Locked(() => _store.ReadDocument(SettingsSyncEnvironmentsDocument.DocumentName));
        if (document is null || document.Revision != listed[SettingsSyncEnvironmentsDocument.DocumentName])
            return false;

        // A rename saved by another process is taken first, so the comparison uses the current
        // name.
        ReloadEnvironmentName();
        JsonObject content = SettingsSyncDocument.CopyOrCreate(document.Content);
        // The entry is written into a copy, not into the cached content, without touching
        // lastSyncAt, which would always differ.
        SettingsSyncEnvironmentsDocument.Upsert(content, EnvironmentSnapshot(),
            _clientVersion, _time.GetUtcNow(), touch: false, InstalledPackages());
        // The page already lists what this process has now, so nothing is worth uploading.
        return SettingsSyncJson.DeepEquals(content, document.Content);
    }

    /// <summary>
    /// Takes a rename that another process of the same environment saved.
    /// </summary>
    private void ReloadEnvironmentName()
    {
        SettingsSyncEnvironmentFile? saved = _store.Locked(_store.ReadEnvironment);
        // A saved file of another environment, or a blank name, is ignored.
        if (saved?.Id != _environment.Id || string.IsNullOrWhiteSpace(saved.Name)) return;

        lock (_gate)
        {
            _environment.Name = saved.Name;
        }
    }

    /// <summary>
    /// Every part of a cycle that writes through an account first checks that this is
    /// still the signed-in account.
    /// </summary>
    private void EnsureStillSignedIn(SettingsSyncAccount account, string document)
    {
        // Ids are compared, not objects, since Create builds a new account on each emission of the
        // same user.
        if (Volatile.Read(in _account)?.Id != account.Id)
            throw new SettingsSyncException(SettingsSyncErrorKind.SignedOut, document);
    }

    /// <summary>
    /// NotNullWhen lets callers use the account without a null check once this returns true.
    /// </summary>
    private static bool CanSync(
        SettingsSyncStateFile state,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] SettingsSyncAccount? account) =>
        state is { Enabled: true, StopReason: null }
        && account is not null && account.Id == state.AccountId;

    private IReadOnlyList<SettingsSyncOutboxEntry> ReadPending(string document, string accountId) =>
        _store.Locked(() => PendingOf(_store.ReadOutbox(), accountId, document).ToArray());

    /// <summary>
    /// The pending entries of a document, none when the outbox belongs to another account.
    /// </summary>
    private static IEnumerable<SettingsSyncOutboxEntry> PendingOf(SettingsSyncOutboxFile outbox, string accountId, string document) =>
        outbox.AccountId != accountId ? [] : outbox.Entries.Where(entry => entry.Document == document);

    /// <summary>
    /// While enabling no key counts as pending; otherwise only this environment's own entries
    /// count, not those recorded for another environment.
    /// </summary>
    private IReadOnlySet<string> PendingKeys(string document, string accountId, SettingsSyncMergeContext context) =>
        context.IsEnabling
            ? new HashSet<string>(StringComparer.Ordinal)
            : ReadPending(document, accountId)
                .Where(entry => entry.EnvironmentId is null)
                .Select(entry => entry.Key)
                .ToHashSet(StringComparer.Ordinal);

    private void Commit(
        SettingsSyncAccount account,
        SettingsSyncDocument document,
        JsonObject merged,
        long revision,
        IReadOnlyList<SettingsSyncOutboxEntry> sent,
        SettingsSyncMergeContext context)
    {
        _store.Locked(() =>
        {
            // Inside the store lock, so nothing is committed for an account that signed out while
            // the request ran.
            EnsureStillSignedIn(account, document.Name);

            SettingsSyncOutboxFile outbox = _store.ReadOutbox();
            HashSet<long> sequences = [.. sent.Select(entry => entry.Sequence)];
            // Only the sent sequences go, so an entry recorded during the upload stays for the
            // next cycle; for example, sending 4 and 5 while 6 was added leaves 6.
            if (outbox.Entries.RemoveAll(entry => entry.Document == document.Name
                    && sequences.Contains(entry.Sequence)) > 0)
            {
                _store.WriteOutbox(outbox);
            }

            // While enabling, no pending entry is taken into account.
            SettingsSyncOutboxEntry[] pending = context.IsEnabling
                ? []
                : [.. outbox.Entries.Where(entry => entry.Document == document.Name)];
            _store.WriteDocument(document.Name, revision, merged);

            SettingsSyncStateFile state = _store.ReadState();
            DocumentState(state, document.Name).Revision = revision;
            if (ReferenceEquals(document, _settings))
            {
                // Split keys start from what the merged copy holds for this environment, then the
                // remaining pending entries are laid over them.
                List<string> splitKeys = [.. SettingsSyncSettingsDocument.SplitKeysOf(merged, context.EnvironmentId)];
                UpdateSplitKeys(splitKeys, pending.Select(entry =>
                    new SettingsSyncWrite(entry.Key, entry.Slot, entry.Value, entry.Removed, entry.EnvironmentId)));
                state.SplitKeys = splitKeys;
            }

            _store.WriteState(state);
        });
    }

    private void StopDocument(string document, SettingsSyncErrorKind reason)
    {
        _logger.LogWarning("Settings sync turned {Document} off: {Reason}.", document, reason);
        ForgetAppliedRevisions(document);
        _store.Locked(() =>
        {
            SettingsSyncStateFile state = _store.ReadState();
            // Turned off with a reason, which ComputeStatus then reports as this document's
            // failure.
            SettingsSyncDocumentState info = DocumentState(state, document);
            info.Enabled = false;
            info.StopReason = reason;
            _store.WriteState(state);

            SettingsSyncOutboxFile outbox = _store.ReadOutbox();
            // Its pending changes are dropped with it.
            if (outbox.Entries.RemoveAll(entry => entry.Document == document) > 0)
                _store.WriteOutbox(outbox);
        });
    }

    /// <summary>
    /// Opens another environment's settings for editing. <see langword="null"/> when settings do
    /// not sync or the environment is not listed.
    /// </summary>
    public SettingsSyncEnvironmentEditSession? EditEnvironment(string environmentId)
    {
        if (environmentId == _environment.Id)
            throw new ArgumentException("This environment's settings are edited as they are.", nameof(environmentId));

        Dictionary<string, JsonNode?>? current = ReadEnvironmentValues(environmentId);
        if (current is null)
            return null;

        // The session is kept so RefreshEditSessions can bring it up to date until
        // RemoveEditSession drops it.
        SettingsSyncEnvironmentEditSession session = new(this, _configuration, environmentId, current);
        lock (_editSessions)
        {
            _editSessions.Add(session);
        }

        return session;
    }

    /// <summary>
    /// What the environment's own settings say, laid over what settings sync already has to send.
    /// <see langword="null"/> when settings do not sync or the environment is not listed.
    /// </summary>
    internal Dictionary<string, JsonNode?>? ReadEnvironmentValues(string environmentId) =>
        _store.Locked(() =>
        {
            SettingsSyncStateFile state = _store.ReadState();
            if (!IsRecording(state, SettingsSyncSettingsDocument.DocumentName) || !IsListed(environmentId))
                return null;

            // IsRecording has already required an account id, and only entries of that account's
            // outbox are laid over the copy.
            IEnumerable<SettingsSyncOutboxEntry> pending = PendingOf(_store.ReadOutbox(), state.AccountId!, SettingsSyncSettingsDocument.DocumentName);
            return SettingsSyncSettingsDocument.ReadEnvironment(
                _store.ReadDocument(SettingsSyncSettingsDocument.DocumentName)?.Content, pending, _environment.Id, environmentId);
        });

    /// <summary>
    /// <see langword="false"/> when the environment is no longer listed, in which case nothing
    /// is recorded.
    /// </summary>
    internal bool TryRecordForEnvironment(string environmentId, IReadOnlyList<SettingsSyncWrite> writes)
    {
        bool listed = false;
        if (Record(_settings, _ =>
        {
            // Listing is checked inside the same store lock as the record, so an environment
            // removed meanwhile cannot receive entries.
            listed = IsListed(environmentId);
            if (!listed) return [];

            return
            [
                .. writes.Where(write => write.Slot == SettingsSyncSlot.Environment && !SettingsSyncScopes.IsOwnEnvironmentOnly(write.Key))
                          .Select(write => write with { EnvironmentId = environmentId })
            ];
        }))
        {
            ScheduleDebouncedSync();
        }

        // True even when every write was filtered out and nothing was recorded.
        return listed;
    }

    internal void RemoveEditSession(SettingsSyncEnvironmentEditSession session)
    {
        lock (_editSessions) { _editSessions.Remove(session); }
    }

    private void RefreshEditSessions()
    {
        SettingsSyncEnvironmentEditSession[] sessions;
        // Sessions are copied under the lock and refreshed outside it; a failing session is logged
        // and the others still refresh.
        lock (_editSessions) { sessions = [.. _editSessions]; }

        foreach (SettingsSyncEnvironmentEditSession session in sessions)
        {
            try
            {
                session.Refresh();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not bring another environment's settings up to date in the Settings dialog.");
            }
        }
    }

    private IReadOnlySet<string> ListedEnvironmentIds() =>
        GetEnvironments().Select(environment => environment.Id).ToHashSet(StringComparer.Ordinal);

    private bool IsListed(string environmentId)
    {
        // Reads the cached copy without taking the store lock; its callers here already hold it.
        JsonObject? document = _store.ReadDocument(SettingsSyncEnvironmentsDocument.DocumentName)?.Content;
        return document is not null && SettingsSyncEnvironmentsDocument.Contains(document, environmentId);
    }
}

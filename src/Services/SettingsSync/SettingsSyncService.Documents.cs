/*
 * Turns the documents' change notifications into outbox entries and carries them to a cycle, and
 * lets a composite document's sync reach the server and the local copy for one account. A
 * notification goes through OnLocalChanged to Record, which under the store lock replaces older
 * entries for the same key, updates the split keys and forgets the applied revision; a successful
 * record arms the debounce timer, whose firing calls Trigger and so QueueCycle. CompositeSession
 * checks that its account is still signed in before it uses what it read or writes the local copy.
 */
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    /// <summary>
    /// The server and the local files as a composite document's sync sees them, for one account.
    /// </summary>
    private sealed class CompositeSession(
        SettingsSyncService service,
        SettingsSyncAccount account,
        SettingsSyncCompositeDocument document,
        SettingsSyncMergeContext context) : SettingsSyncCompositeSession
    {
        public override SettingsSyncEnableChoice? EnableChoice => context.EnableChoice;

        public override async Task<SettingsSyncRemoteDocument?> ReadAsync(CancellationToken cancellationToken)
        {
            // A document missing in the cloud is expected only while enabling; otherwise sync of
            // it stops as deleted in the cloud.
            SettingsSyncRemoteDocument? remote = await account.Server.GetAsync(document.Name, cancellationToken)
                .ConfigureAwait(false);
            if (remote is null && !context.IsEnabling)
                throw new SettingsSyncStoppedException(SettingsSyncStopReason.CloudDataDeleted);
            if (remote is not null && !SettingsSyncDocument.IsSupported(remote.Content))
                throw new SettingsSyncException(SettingsSyncErrorKind.UnsupportedSchema, document.Name);

            // Checked after the request, so a sign-out during it is noticed before the content is
            // used.
            EnsureCurrent();
            return remote;
        }

        public override Task<long> WriteAsync(long? baseRevision, JsonObject content, CancellationToken cancellationToken) =>
            account.Server.PutAsync(document.Name, baseRevision, content, cancellationToken);

        public override Task<SettingsSyncRemoteDocument?> ReadPartAsync(string name, CancellationToken cancellationToken) =>
            account.Server.GetAsync(Part(name), cancellationToken);

        public override Task<long> WritePartAsync(string name, long? baseRevision, JsonObject content, CancellationToken cancellationToken) =>
            account.Server.PutAsync(Part(name), baseRevision, content, cancellationToken);

        public override Task DeletePartAsync(string name, CancellationToken cancellationToken) =>
            account.Server.DeleteAsync(Part(name), cancellationToken);

        public override JsonObject? ReadSynced() =>
            service._store.Locked(() => service._store.ReadDocument(document.Name))?.Content;

        public override void WriteSynced(long revision, JsonObject content, int partsTooLarge, int partsOverLimit)
        {
            service._store.Locked(() =>
            {
                // Inside the store lock, so the copy and the state are written only for an account
                // that is still signed in, and no other reader sees one without the other.
                EnsureCurrent();
                service._store.WriteDocument(document.Name, revision, content);

                SettingsSyncStateFile state = service._store.ReadState();
                SettingsSyncDocumentState info = DocumentState(state, document.Name);
                info.Revision = revision;
                info.PartsTooLarge = partsTooLarge;
                info.PartsOverLimit = partsOverLimit;

                service._store.WriteState(state);
            });
        }

        public override void EnsureCurrent() => service.EnsureStillSignedIn(account, document.Name);

        private string Part(string name)
        {
            // Example with the prefix "pkg/": "pkg/a" passes unchanged, while "pkg/" itself and
            // "other/a" throw.
            if (name.Length <= document.PartPrefix.Length
                || !name.StartsWith(document.PartPrefix, StringComparison.Ordinal))
                throw new ArgumentException($"{name} is no part of {document.Name}.", nameof(name));

            return name;
        }
    }

    /// <summary>
    /// Turns the documents' change notifications into records that sync sends in the next cycle.
    /// </summary>
    private void OnLocalChanged(SettingsSyncDocument document, IReadOnlyList<SettingsSyncLocalChange> changes)
    {
        try
        {
            // The volatile scope is read once, so every change in this batch is recorded under the
            // same scope.
            SettingsSyncEditScope scope = _editScope;

            // A cycle is only worth starting when something was recorded.
            if (Record(document, state =>
            {
                // A copy of the split keys, taken inside the store lock, for ToWrites to look up.
                HashSet<string> splitKeys = [.. state.SplitKeys];
                return [.. changes.SelectMany(change => document.ToWrites(change, scope, splitKeys))];
            }))
            {
                ScheduleDebouncedSync();
            }
        }
        catch (Exception exception)
        {
            // Errors are logged rather than thrown back into the document that raised the change.
            _logger.LogError(exception, "Could not record a change for settings sync.");
        }
    }

    private bool Record(SettingsSyncDocument document, Func<SettingsSyncStateFile, IReadOnlyList<SettingsSyncWrite>> writes) =>
        _store.Locked(() =>
        {
            // The whole read, change and write of outbox and state happens in one store lock;
            // returning false leaves both files untouched.
            SettingsSyncStateFile state = _store.ReadState();
            if (!IsRecording(state, document.Name))
                return false;

            IReadOnlyList<SettingsSyncWrite> changed = writes(state);
            if (changed.Count == 0) return false;

            SettingsSyncOutboxFile outbox = _store.ReadOutbox();
            // An outbox left by another account is emptied first, so its entries are never sent
            // under this one.
            if (outbox.AccountId != state.AccountId)
            {
                outbox.AccountId = state.AccountId;
                outbox.Entries.Clear();
            }

            foreach (SettingsSyncWrite write in changed)
            {
                // Example: with entries of key K for environments A and B, a write to A's slot
                // replaces only A's entry, while an Every write replaces both.
                outbox.Entries.RemoveAll(entry => entry.Document == document.Name
                    && entry.Key == write.Key
                    // Changing every environment replaces the entries of every slot for the key.
                    && (write.Slot == SettingsSyncSlot.Every
                        || entry.Slot == write.Slot && entry.EnvironmentId == write.EnvironmentId));
                // The value is deep-cloned so a later change to the caller's node leaves the entry
                // as recorded; sequences only grow, which lets Commit remove exactly the entries
                // it sent.
                outbox.Entries.Add(new SettingsSyncOutboxEntry(
                    document.Name,
                    write.Key,
                    write.Slot,
                    write.Value?.DeepClone(),
                    write.Removed,
                    outbox.NextSequence++,
                    write.EnvironmentId));
            }

            _store.WriteOutbox(outbox);
            // Split keys are kept only for the settings document, and the state is rewritten only
            // when the list changed.
            if (ReferenceEquals(document, _settings) && UpdateSplitKeys(state.SplitKeys, changed))
                _store.WriteState(state);

            // The applied revision no longer matches what is here.
            ForgetAppliedRevisions(document.Name);

            return true;
        });

    // Keeps the list of shared keys that this environment holds a value of its own for.
    private static bool UpdateSplitKeys(List<string> splitKeys, IEnumerable<SettingsSyncWrite> writes)
    {
        bool changed = false;
        foreach (SettingsSyncWrite write in writes)
        {
            // Writes aimed at another environment and keys that are not shared leave the list
            // alone.
            if (write.EnvironmentId is not null || !SettingsSyncScopes.IsShared(write.Key))
                continue;

            // Example for shared key K: a value in the Environment slot adds K; removing it from
            // that slot, or an Every write, takes K out again.
            if (write.Slot == SettingsSyncSlot.Environment && !write.Removed)
            {
                if (!splitKeys.Contains(write.Key))
                {
                    splitKeys.Add(write.Key);
                    changed = true;
                }
                continue;
            }

            if (write.Slot is SettingsSyncSlot.Environment or SettingsSyncSlot.Every)
                changed |= splitKeys.Remove(write.Key);
        }

        return changed;
    }

    private void ScheduleDebouncedSync()
    {
        lock (_gate)
        {
            if (_disposed || _debounceTimer is not null) return;

            // One-shot: due after DebounceDelay, with no period.
            _debounceTimer = _time.CreateTimer(static state =>
            {
                SettingsSyncService self = (SettingsSyncService)state!;
                self.OnDebounceElapsed();
            }, this, DebounceDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnDebounceElapsed()
    {
        lock (_gate)
        {
            // The timer is dropped under _gate before the cycle is triggered, so a change made
            // during the cycle arms a fresh debounce.
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            if (_disposed) return;
        }

        Trigger(full: false);
    }

    private void Trigger(bool full, bool onThreadPool = false)
    {
        // The task may belong to a cycle that was already queued, since QueueCycle joins it.
        Task task = QueueCycle(full, onThreadPool);
        lock (_gate)
        {
            _triggeredSync = task;
        }
    }

    /// <summary>
    /// Example: an enabled state with no stop reason, an account id and an enabled settings entry
    /// records settings; a stop reason on the state or on the entry, or a missing entry, records
    /// nothing.
    /// </summary>
    private static bool IsRecording(SettingsSyncStateFile state, string document) =>
        state is { Enabled: true, StopReason: null, AccountId: not null }
        && IsDocumentEnabled(state, document);

    private static bool IsDocumentEnabled(SettingsSyncStateFile state, string document) =>
        state.Documents.TryGetValue(document, out SettingsSyncDocumentState? info)
        && info is { Enabled: true, StopReason: null };

    private static SettingsSyncDocumentState DocumentState(SettingsSyncStateFile state, string document)
    {
        // A missing entry is created in the given state object only; the caller writes the state
        // back.
        if (!state.Documents.TryGetValue(document, out SettingsSyncDocumentState? info))
            state.Documents[document] = info = new SettingsSyncDocumentState();
        return info;
    }

    /// <summary>
    /// Turns sync off and deletes the pending changes and the local copy of the documents.
    /// </summary>
    private void TurnOff(SettingsSyncOutboxFile outbox)
    {
        // OnAccountChanged calls this inside the store lock, so state, outbox and cached copies
        // change together.
        _store.WriteState(new SettingsSyncStateFile());
        outbox.AccountId = null;
        outbox.Entries.Clear();
        _store.WriteOutbox(outbox);
        _store.DeleteDocuments();
        ForgetAppliedRevisions();
    }

    /// <summary>
    /// Forgets which revision of a document was applied, so that the next cycle applies it again.
    /// With no document named, every one is forgotten.
    /// </summary>
    private void ForgetAppliedRevisions(string? document = null)
    {
        lock (_gate)
        {
            if (document is null)
                _appliedRevisions.Clear();
            else
                _appliedRevisions.Remove(document);
        }
    }
}

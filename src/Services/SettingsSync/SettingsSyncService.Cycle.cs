/*
 * Runs a sync cycle, and turns sync on and off. A cycle holds _cycleGate, checks that the signed-in
 * account may sync, lists the revisions, brings the environments document up to date, then merges
 * each document's cloud copy, local capture and pending outbox entries, puts the result against
 * the revision it read (merging again on a conflict), commits and applies it on the window thread.
 * A document that is too large or of a newer schema is turned off alone; a stop ends sync for the
 * account; any other failure is kept as the state's last error. Turning sync on runs the first
 * cycle with the user's enable choice.
 */
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    /// <summary>
    /// Turns sync on for the signed-in account with every document, and runs the first cycle,
    /// in which <paramref name="choice"/> decides between the cloud's values and this
    /// environment's. What it came to is in <see cref="Status"/>.
    /// </summary>
    public async Task EnableAsync(SettingsSyncEnableChoice choice)
    {
        SettingsSyncAccount account = RequireAccount();
        await _cycleGate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            _store.Locked(() =>
            {
                // Whatever another account left here goes first.
                TurnOff(_store.ReadOutbox());
                SettingsSyncStateFile state = new() { Enabled = true, AccountId = account.Id, EnvironmentId = _environment.Id };
                foreach (SettingsSyncDocument document in _documents)
                    state.Documents[document.Name] = new SettingsSyncDocumentState { Enabled = true };
                _store.WriteState(state);
            });
            await RunCycleAsync(full: true, choice).ConfigureAwait(false);
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    /// <summary>
    /// Turns sync off here, dropping the pending changes and the local copies; the cloud copy stays.
    /// </summary>
    public void Disable()
    {
        _store.Locked(() => TurnOff(_store.ReadOutbox()));
        PublishStatus();
    }

    private async Task RunQueuedCycleAsync(TaskCompletionSource queued)
    {
        try
        {
            await _cycleGate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            queued.TrySetResult();
            return;
        }

        try
        {
            // Cleared only once the gate is held, so triggers made during the previous cycle join
            // this one.
            await RunCycleAsync(ClearQueued(queued), null).ConfigureAwait(false);
        }
        finally
        {
            _cycleGate.Release();
            queued.TrySetResult();
        }
    }

    /// <summary>Runs with _cycleGate held; failures end up in the state file, not in the task.</summary>
    private async Task RunCycleAsync(bool full, SettingsSyncEnableChoice? choice)
    {
        SettingsSyncAccount? account = Volatile.Read(in _account);
        SettingsSyncStateFile state;
        try
        {
            state = _store.Locked(_store.ReadState);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not read the settings sync state.");
            return;
        }

        if (!CanSync(state, account))
        {
            OnCannotSync();
            return;
        }

        SetSyncing(true);
        SettingsSyncErrorKind? error = null;
        string? errorDocument = null;
        SettingsSyncStopReason? stop = null;
        try
        {
            CancellationToken cancellationToken = _lifetime.Token;
            Dictionary<string, long> listed = await ListRevisionsAsync(account, cancellationToken).ConfigureAwait(false);
            if (!CanSkipEnvironments(listed))
                await SyncEnvironmentsAsync(account, choice, cancellationToken).ConfigureAwait(false);

            SettingsSyncMergeContext context = new(_environment.Id, choice) { Environments = ListedEnvironmentIds() };
            foreach (SettingsSyncDocument document in _documents)
            {
                if (!IsDocumentEnabled(_store.Locked(_store.ReadState), document.Name))
                    continue;
                if (!full && IsAppliedRevision(document.Name, listed) && !HasUnrecordedChanges(document))
                    continue;

                try
                {
                    await SyncDocumentAsync(account, document, state, context, cancellationToken).ConfigureAwait(false);
                }
                catch (SettingsSyncException exception) when (exception.Kind is SettingsSyncErrorKind.TooLarge or SettingsSyncErrorKind.UnsupportedSchema)
                {
                    StopDocument(document.Name, exception.Kind);
                }
            }

            await SuggestPackagesAsync(account, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (SettingsSyncStoppedException exception)
        {
            _logger.LogWarning("Settings sync stopped: {Reason}.", exception.Reason);
            stop = exception.Reason;
        }
        catch (SettingsSyncException exception)
        {
            _logger.LogWarning(exception, "Settings sync failed: {Kind}.", exception.Kind);
            (error, errorDocument) = (exception.Kind, exception.Document);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Settings sync failed.");
            error = SettingsSyncErrorKind.Unknown;
        }
        finally
        {
            try
            {
                EndCycle(account, error, errorDocument, stop);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not save the outcome of a settings sync cycle.");
            }

            SetSyncing(false);
            RefreshEditSessions();
            OnCycleEnded();
        }
    }

    private async Task SyncDocumentAsync(
        SettingsSyncAccount account,
        SettingsSyncDocument document,
        SettingsSyncStateFile state,
        SettingsSyncMergeContext context,
        CancellationToken cancellationToken)
    {
        int sources = LocalSourcesOf(document.Name);
        if (document is SettingsSyncCompositeDocument composite)
        {
            SettingsSyncCompositeResult result = await composite.SyncAsync(
                new CompositeSession(this, account, composite, context), cancellationToken).ConfigureAwait(false);
            MarkApplied(account, document.Name, result.Revision, sources);
            return;
        }

        for (int attempt = 0; ; attempt++)
        {
            SettingsSyncRemoteDocument? remote = await account.Server.GetAsync(document.Name, cancellationToken).ConfigureAwait(false);
            // A document this environment synced before that is gone from the cloud was deleted
            // there; only the first cycle after turning sync on expects none.
            if (remote is null && context.EnableChoice is null
                && state.Documents.GetValueOrDefault(document.Name)?.Revision is not null)
                throw new SettingsSyncStoppedException(SettingsSyncStopReason.CloudDataDeleted);
            if (remote is not null && !SettingsSyncDocument.IsSupported(remote.Content))
                throw new SettingsSyncException(SettingsSyncErrorKind.UnsupportedSchema, document.Name);

            IReadOnlyList<SettingsSyncOutboxEntry> pending = context.IsEnabling ? [] : ReadPending(document.Name, account.Id);
            JsonObject local = null!;
            await _runOnUiThread(() => local = document.CaptureLocal()).ConfigureAwait(false);
            JsonObject merged = document.Merge(remote?.Content, local, pending, context);

            long revision;
            try
            {
                revision = remote is not null && SettingsSyncJson.DeepEquals(merged, remote.Content)
                    ? remote.Revision
                    : await account.Server.PutAsync(document.Name, remote?.Revision, merged, cancellationToken).ConfigureAwait(false);
            }
            catch (SettingsSyncException exception) when (exception.Kind == SettingsSyncErrorKind.Conflict && attempt < MaxConflictRetries)
            {
                // Another install wrote in between: read its copy and merge again.
                continue;
            }

            Commit(account, document, merged, revision, pending, context);
            IReadOnlySet<string> keep = PendingKeys(document.Name, account.Id, context);
            await _runOnUiThread(() =>
            {
                SettingsSyncApplyResult applied = document.Apply(merged, context, keep);
                if (ReferenceEquals(document, _settings) && applied.AppliedKeys.Contains(SettingsSyncSettingsDocument.UICultureKey))
                    RaiseUICultureChanged();
            }).ConfigureAwait(false);
            MarkApplied(account, document.Name, revision, sources);
            return;
        }
    }

    /// <summary>
    /// Adds or refreshes this environment's entry in the account's environments document.
    /// </summary>
    private async Task SyncEnvironmentsAsync(SettingsSyncAccount account, SettingsSyncEnableChoice? choice, CancellationToken cancellationToken)
    {
        const string name = SettingsSyncEnvironmentsDocument.DocumentName;
        ReloadEnvironmentName();
        for (int attempt = 0; ; attempt++)
        {
            SettingsSyncRemoteDocument? remote = await account.Server.GetAsync(name, cancellationToken).ConfigureAwait(false);
            JsonObject? cached = _store.Locked(() => _store.ReadDocument(name))?.Content;
            // This environment was listed before and another install removed it.
            if (choice is null && remote is not null && cached is not null
                && SettingsSyncEnvironmentsDocument.Contains(cached, _environment.Id)
                && !SettingsSyncEnvironmentsDocument.Contains(remote.Content, _environment.Id))
                throw new SettingsSyncStoppedException(SettingsSyncStopReason.EnvironmentRemoved);

            JsonObject content = SettingsSyncDocument.CopyOrCreate(remote?.Content);
            SettingsSyncEnvironmentsDocument.Upsert(content, EnvironmentSnapshot(), _clientVersion, _time.GetUtcNow(),
                touch: true, InstalledPackages());
            long revision;
            try
            {
                revision = await account.Server.PutAsync(name, remote?.Revision, content, cancellationToken).ConfigureAwait(false);
            }
            catch (SettingsSyncException exception) when (exception.Kind == SettingsSyncErrorKind.Conflict && attempt < MaxConflictRetries)
            {
                continue;
            }

            _store.Locked(() =>
            {
                EnsureStillSignedIn(account, name);
                _store.WriteDocument(name, revision, content);
            });
            MarkApplied(account, name, revision);
            OnEnvironmentsRead();
            return;
        }
    }

    /// <summary>
    /// Names the packages that other environments have installed, that this one lacks and that the
    /// account's library holds, once per account.
    /// </summary>
    private async Task SuggestPackagesAsync(SettingsSyncAccount account, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (!_suggestionsDue) return;
            _suggestionsDue = false;
        }

        if (_packages is null || InstalledPackages() is not { } installed)
            return;

        HashSet<string> here = new(installed.Select(static package => package.Name), StringComparer.OrdinalIgnoreCase);
        string[] candidates = [.. GetEnvironments()
            .Where(static environment => !environment.IsThisEnvironment)
            .SelectMany(static environment => environment.Packages)
            .Select(static package => package.Name)
            .Where(name => !here.Contains(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        lock (_gate)
        {
            if (_outsideLibraryAccountId != account.Id)
            {
                _outsideLibrary.Clear();
                _outsideLibraryAccountId = account.Id;
            }
            candidates = [.. candidates.Where(name => !_outsideLibrary.Contains(name))];
        }

        string[] unknown = _store.Locked(() => Unknown(_store.ReadSuggestedPackages(), account.Id, candidates));
        if (unknown.Length == 0)
            return;

        HashSet<string> library = new(await _packages.GetLibraryAsync(account.Id, cancellationToken).ConfigureAwait(false),
            StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            _outsideLibrary.UnionWith(unknown.Where(name => !library.Contains(name)));
        }

        string[] appeared = _store.Locked(() =>
        {
            SettingsSyncSuggestedPackagesFile file = _store.ReadSuggestedPackages();
            string[] names = Remember(file, account.Id, unknown.Where(library.Contains));
            if (names.Length > 0)
                _store.WriteSuggestedPackages(file);
            return names;
        });
        if (appeared.Length > 0)
            PackagesSuggested?.Invoke(this, appeared);
    }

    /// <summary>Keeps the outcome in the state file, for the same account only.</summary>
    private void EndCycle(SettingsSyncAccount account, SettingsSyncErrorKind? error, string? errorDocument, SettingsSyncStopReason? stop)
    {
        _store.Locked(() =>
        {
            SettingsSyncStateFile state = _store.ReadState();
            if (!state.Enabled || state.AccountId != account.Id)
                return;

            if (error is null && stop is null)
                state.LastSyncAt = _time.GetUtcNow();
            state.LastError = error;
            state.LastErrorDocument = errorDocument;
            state.StopReason ??= stop;
            _store.WriteState(state);
        });
    }

    /// <summary>
    /// Applies what was last synced to a local source that was just added.
    /// </summary>
    private async Task ApplyLastSyncedAsync(SettingsSyncDocument document)
    {
        try
        {
            if (ReadLastSynced(document.Name) is not { } last)
                return;

            SettingsSyncMergeContext context = new(_environment.Id) { Environments = ListedEnvironmentIds() };
            await _runOnUiThread(() =>
            {
                SettingsSyncApplyResult applied = document.Apply(last.LastSynced, context, last.PendingKeys);
                if (ReferenceEquals(document, _settings) && applied.AppliedKeys.Contains(SettingsSyncSettingsDocument.UICultureKey))
                    RaiseUICultureChanged();
            }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not apply the synced {Document} to a new local source.", document.Name);
        }
    }
}

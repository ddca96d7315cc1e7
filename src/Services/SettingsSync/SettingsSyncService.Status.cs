/*
 * Starts, queues and ends sync cycles, follows the signed-in account, disposes the service and
 * works out the published status. Start, SyncNowAsync, window activation, the debounce and the
 * periodic timer all reach QueueCycle, which keeps one cycle waiting that later triggers join, and
 * ClearQueued returns the merged full flag. OnCycleEnded arms the periodic timer and records when
 * the cycle ended, which activation compares against. The status comes from the state file, the
 * current account and the syncing flag, checked in a fixed order.
 */
using Galvolia.Configuration;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    public void Start()
    {
        lock (_gate)
        {
            // Only the first call starts anything; the first cycle is full and its task is not
            // awaited.
            if (_started || _disposed) return;
            _started = true;
        }

        _ = SyncNowAsync();
    }

    public Task SyncNowAsync() => QueueCycle(full: true);

    /// <summary>
    /// The cycle catches changes that arrive from outside, which no notification reports.
    /// </summary>
    public void OnMainWindowActivated()
    {
        lock (_gate)
        {
            // Example: a cycle that ended 20 seconds ago skips the check, while one that ended 45
            // seconds ago does not.
            bool recentlySynced = _lastCycleEnded is { } ended
                && _time.GetElapsedTime(ended) <= ActivationFloor;
            // A queued cycle, or one holding _cycleGate, already covers the activation.
            if (_disposed || _queuedCycle is not null || _cycleGate.CurrentCount == 0 || recentlySynced)
                return;
        }

        // On the thread pool, so the activating thread does not run the start of the cycle.
        Trigger(full: false, onThreadPool: true);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;

            // The flag and the timers change under _gate, so no later debounce or periodic firing
            // arms or queues anything.
            _disposed = true;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _periodicTimer.Dispose();
        }

        _lifetime.Cancel();
        _accountSubscription.Dispose();
        foreach (SettingsSyncDocument document in _documents)
        {
            document.LocalChanged -= OnLocalChanged;
            if (document is SettingsSyncCompositeDocument split)
                split.LocalChangeSuspected -= OnLocalChangeSuspected;
            document.LocalSourceAdded -= OnLocalSourceAdded;
            document.Dispose();
        }
    }

    /// <summary>
    /// Joins the cycle that is queued, or starts one. Joining rather than waiting for the next one
    /// is what makes a caller's own change be in the cloud when this returns.
    /// </summary>
    private Task QueueCycle(bool full, bool onThreadPool = false)
    {
        TaskCompletionSource queued;
        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;

            if (_queuedCycle is { } waiting)
            {
                // Joining merges the wish for a full cycle: a partial trigger joining a queued
                // full one keeps it full, and a full trigger upgrades a queued partial one.
                _queuedCycleIsFull |= full;
                return waiting.Task;
            }

            // Continuations run asynchronously, so completing the source does not run waiters'
            // code on the cycle's thread.
            queued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _queuedCycle = queued;
            _queuedCycleIsFull = full;
        }

        if (onThreadPool)
            _ = Task.Run(() => RunQueuedCycleAsync(queued));
        else
            _ = RunQueuedCycleAsync(queued);
        return queued.Task;
    }

    private bool ClearQueued(TaskCompletionSource queued)
    {
        lock (_gate)
        {
            // Only the cycle still queued is cleared, so a newer queued one is left for later
            // triggers to join; after clearing, the next trigger queues a fresh cycle.
            if (ReferenceEquals(_queuedCycle, queued))
                _queuedCycle = null;
            return _queuedCycleIsFull;
        }
    }

    /// <summary>
    /// Remembers when the cycle ended, so that an activation soon after starts no other one,
    /// and schedules the periodic sync.
    /// </summary>
    private void OnCycleEnded()
    {
        lock (_gate)
        {
            if (_disposed) return;

            _lastCycleEnded = _time.GetTimestamp();
            // One-shot: each ended cycle pushes the periodic sync back to ten minutes from now.
            _periodicTimer.Change(PeriodicInterval, Timeout.InfiniteTimeSpan);
        }
    }

    private void SetSyncing(bool syncing)
    {
        lock (_gate)
        {
            _syncing = syncing;
        }

        // Published after the lock is released, as PublishStatus reads the store.
        PublishStatus();
    }

    private void OnAccountChanged(SettingsSyncAccount? account)
    {
        // Exchange returns the old account atomically; any change of id, including signing out,
        // forgets the applied revisions.
        SettingsSyncAccount? previous = Interlocked.Exchange(ref _account, account);
        if (previous?.Id != account?.Id)
            ForgetAppliedRevisions();

        // The settings of another account must not still sit in this process's files.
        bool signedInAgain = false;
        try
        {
            if (account is not null)
            {
                bool dropped = _store.Locked(() =>
                {
                    SettingsSyncStateFile state = _store.ReadState();
                    // Example: a state enabled for A when B signs in turns sync off; a state
                    // enabled for A when A signs in is kept.
                    if (state is not { Enabled: true, AccountId: not null } || state.AccountId == account.Id)
                        return false;

                    TurnOff(_store.ReadOutbox());
                    return true;
                });

                if (dropped)
                    _logger.LogInformation("Another account signed in, so settings sync was turned off and its pending changes dropped.");
                else
                    signedInAgain = previous?.Id != account.Id;
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not check settings sync against the signed-in account.");
        }

        PublishStatus();

        bool started;
        lock (_gate)
        {
            started = _started;
        }

        // A full cycle runs only once Start has been called.
        if (signedInAgain && started)
            Trigger(full: true);
    }

    /// <summary>
    /// Works the status out from the state file and publishes it.
    /// </summary>
    private void PublishStatus()
    {
        // Read and stored under one lock, so a status worked out from an older state or syncing
        // flag is never stored after a newer one.
        lock (_statusGate)
        {
            SettingsSyncStateFile state;

            try
            {
                // A state that cannot be read leaves the last status in place.
                state = _store.Locked(_store.ReadState);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not read the settings sync state.");
                return;
            }

            SettingsSyncAccount? account = Volatile.Read(in _account);

            bool syncing;
            lock (_gate)
            {
                if (_disposed) return;
                syncing = _syncing;
            }

            _status.Value = ComputeStatus(state, account, syncing);
        }
    }

    private SettingsSyncStatus ComputeStatus(SettingsSyncStateFile state, SettingsSyncAccount? account, bool syncing)
    {
        // Checks run in order: Off, Stopped, SignedOut, Syncing, a failure of the whole sync, a
        // failure of one document, then Idle; a state with an error while syncing shows Syncing.
        if (!state.Enabled)
            return SettingsSyncStatus.Off;

        // Only the documents that sync.
        string[] syncedDocuments = [.. _documents.Select(static document => document.Name)
            .Where(name => IsDocumentEnabled(state, name))];

        if (state.StopReason is { } stop)
            return new SettingsSyncStatus(SettingsSyncStatusKind.Stopped, state.LastSyncAt, null, null, stop, syncedDocuments);

        // An account that differs from the state's is treated as signed out.
        if (account is null || account.Id != state.AccountId)
            return new SettingsSyncStatus(SettingsSyncStatusKind.SignedOut, state.LastSyncAt, null, null, null, syncedDocuments);

        if (syncing)
            return new SettingsSyncStatus(SettingsSyncStatusKind.Syncing, state.LastSyncAt, null, null, null, syncedDocuments);

        if (state.LastError is { } error)
        {
            return new SettingsSyncStatus(SettingsSyncStatusKind.Failed, state.LastSyncAt, error,
                state.LastErrorDocument, null, syncedDocuments);
        }

        // A document can be off for its own reason while another is fine and syncing.
        foreach (SettingsSyncDocument document in _documents)
        {
            // The first document in _documents order with a stop reason is reported.
            if (state.Documents.TryGetValue(document.Name, out SettingsSyncDocumentState? info)
                && info.StopReason is { } documentError)
            {
                return new SettingsSyncStatus(SettingsSyncStatusKind.Failed, state.LastSyncAt, documentError,
                    document.Name, null, syncedDocuments);
            }
        }

        return new SettingsSyncStatus(SettingsSyncStatusKind.Idle, state.LastSyncAt, null, null, null, syncedDocuments)
        {
            PartsLeftLocal = PartsLeftLocal(state)
        };
    }
}

/*
 * Counts the local sources each document gains and applies the last synced content to each new
 * one, one after another. ReadLastSynced supplies that content with the keys still pending, or
 * null when the document cannot sync.
 */
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    // The application of the last added local source, so that a test can wait for it.
    internal Task LastLocalSourceApply
    {
        get
        {
            lock (_gate)
            {
                return _localSourceApply;
            }
        }
    }

    private int LocalSourcesOf(string document)
    {
        lock (_gate)
        {
            return _localSources.GetValueOrDefault(document);
        }
    }

    private void OnLocalSourceAdded(SettingsSyncDocument document)
    {
        lock (_gate)
        {
            if (_disposed) return;

            // The count rises and the applied revision is forgotten, so a cycle applies the
            // revision to the new source too.
            _localSources[document.Name] = _localSources.GetValueOrDefault(document.Name) + 1;
            _appliedRevisions.Remove(document.Name);
            // Chained after the previous apply whatever its outcome, on the default scheduler, so
            // applies never overlap.
            _localSourceApply = _localSourceApply
                .ContinueWith(_ => ApplyLastSyncedAsync(document),
                    CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default)
                .Unwrap();
        }
    }

    private (JsonObject LastSynced, IReadOnlySet<string> PendingKeys)? ReadLastSynced(string document)
    {
        SettingsSyncAccount? account = Volatile.Read(in _account);

        return _store.Locked<(JsonObject LastSynced, IReadOnlySet<string> PendingKeys)?>(() =>
        {
            SettingsSyncStateFile state = _store.ReadState();
            // Null when the account cannot sync, the document is off, or its cached copy is
            // missing or of an unsupported schema.
            if (!CanSync(state, account) || !IsDocumentEnabled(state, document))
                return null;

            SettingsSyncCachedDocument? cached = _store.ReadDocument(document);
            if (cached is null || !SettingsSyncDocument.IsSupported(cached.Content))
                return null;

            SettingsSyncOutboxFile outbox = _store.ReadOutbox();
            HashSet<string> pending = [.. PendingOf(outbox, state.AccountId!, document)
                .Where(static entry => entry.EnvironmentId is null)
                .Select(static entry => entry.Key)];

            return (LastSynced: cached.Content, pending);
        });
    }
}

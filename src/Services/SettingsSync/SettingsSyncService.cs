/*
 * Keeps the settings document, an optional key-binding document and any extra documents in step
 * with an account's cloud copy. The constructor collects the documents, rejects composite part
 * prefixes that collide, subscribes to the documents' change events and to the stream of accounts,
 * and creates a periodic timer that stays disarmed until a cycle ends. Mutable fields are guarded
 * by _gate, while reads of the local files go through the store's Locked so that state, outbox and
 * cached copies are read together. Create builds the service for the application's signed-in user
 * and yields null when the home files cannot be used.
 */
using System.Collections.Concurrent;
using System.IO;

using Avalonia.Threading;

using Galvolia.Configuration;
using Galvolia.Logging;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

using Reactive.Bindings;

using System.Reactive.Linq;
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// Ties the local files, the account and the UI together for one session. From there on, a local
/// change records, every change and the activation of the window triggers a cycle, and failures
/// surface through the status. Disposed with the session.
/// </summary>
internal sealed partial class SettingsSyncService : IDisposable
{
    /// <summary>A local change is sent this long after the last one, in case another follows.</summary>
    internal static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(2);

    /// <summary>After this long since the last sync, an activation checks again.</summary>
    internal static readonly TimeSpan ActivationFloor = TimeSpan.FromSeconds(30);

    /// <summary>How often a sync runs while nothing else triggers one.</summary>
    internal static readonly TimeSpan PeriodicInterval = TimeSpan.FromMinutes(10);

    /// <summary>A name is at most this many characters.</summary>
    public const int MaxEnvironmentNameLength = 80;

    internal const int MaxConflictRetries = 3;

    private readonly ILogger _logger = Log.CreateLogger<SettingsSyncService>();
    /// <summary>
    /// Starts as Off; PublishStatus replaces the value under _statusGate whenever the state, the
    /// account or the syncing flag changes.
    /// </summary>
    private readonly ReactivePropertySlim<SettingsSyncStatus> _status = new(SettingsSyncStatus.Off);
    /// <summary>
    /// Cancelled by Dispose and linked into account requests such as GetCloudSummaryAsync, so a
    /// request in flight stops with the service.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One slot; OnMainWindowActivated reads a count of zero as a cycle holding the gate and starts
    /// nothing.
    /// </summary>
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    private readonly SettingsSyncLocalStore _store;
    private readonly GlobalConfiguration _configuration;
    private readonly SettingsSyncSettingsDocument _settings;
    private readonly SettingsSyncDocument[] _documents;
    private readonly Func<Action, Task> _runOnUiThread;
    private readonly TimeProvider _time;
    private readonly string _clientVersion;
    /// <summary>
    /// Guards the timers, the queued cycle, the flags, the applied revisions, the local source
    /// counts and the environment's name; _statusGate orders the reading and writing of the status.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _statusGate = new();
    private readonly SettingsSyncEnvironmentFile _environment;
    private readonly IDisposable _accountSubscription;
    /// <summary>
    /// Created with an infinite due time and period, so it fires only after OnCycleEnded arms it,
    /// and then once.
    /// </summary>
    private readonly ITimer _periodicTimer;
    private SettingsSyncAccount? _account;
    /// <summary>
    /// The cycle that has not started yet; a trigger made while it is set joins its task instead of
    /// queuing another.
    /// </summary>
    private TaskCompletionSource? _queuedCycle;
    /// <summary>
    /// True when any trigger joined into the queued cycle asked for a full one.
    /// </summary>
    private bool _queuedCycleIsFull;
    /// <summary>
    /// A TimeProvider timestamp, not a wall-clock time, so it is only compared through
    /// GetElapsedTime.
    /// </summary>
    private long? _lastCycleEnded;
    /// <summary>
    /// Set while a debounce is pending; a change made in that time arms no second timer, so it is
    /// sent when the first timer fires.
    /// </summary>
    private ITimer? _debounceTimer;

    // The sync last handed to the background, and the revision of each document this process has
    // applied, so that a document whose revision is already here needs no request.
    private Task _triggeredSync = Task.CompletedTask;
    /// <summary>
    /// Cleared when the account changes or sync turns off; an entry is removed when a local change
    /// of that document is recorded or a local source is added.
    /// </summary>
    private readonly Dictionary<string, long> _appliedRevisions = new(StringComparer.Ordinal);

    /// <summary>
    /// Set once by Start; OnAccountChanged triggers a full cycle for a returning account only after
    /// it.
    /// </summary>
    private bool _started;
    /// <summary>A cycle is doing its work in the background.</summary>
    private bool _syncing;
    /// <summary>The environment was renamed here, so its name is no longer updated on its own.</summary>
    private bool _environmentTouched;
    /// <summary>
    /// Checked under _gate before a timer is armed or a cycle is queued, so nothing starts after
    /// Dispose.
    /// </summary>
    private bool _disposed;

    // The environment that is being edited in the Settings dialog, kept in view until the dialog
    // closes, and the sessions on it, so that a record in another environment can be told apart
    // and the other sessions brought up to date.
    private volatile SettingsSyncEditScope _editScope;
    /// <summary>
    /// Locked on itself rather than on _gate.
    /// </summary>
    private readonly List<SettingsSyncEnvironmentEditSession> _editSessions = [];

    // How many local sources each document has gained. A revision applied before the last one
    // was added does not count as applied.
    private readonly Dictionary<string, int> _localSources = new(StringComparer.Ordinal);
    // Each added source applies the last synced content after the one before it.
    private Task _localSourceApply = Task.CompletedTask;

    /// <summary>
    /// Null when no package source was given; InstalledPackages then reports null.
    /// </summary>
    private readonly ISettingsSyncPackageSource? _packages;
    private string? _outsideLibraryAccountId;
    private readonly HashSet<string> _outsideLibrary = new(StringComparer.OrdinalIgnoreCase);
    private bool _suggestionsDue;

    internal SettingsSyncService(
        SettingsSyncLocalStore store,
        GlobalConfiguration configuration,
        ContextCommandManager? commands,
        IObservable<SettingsSyncAccount?> accounts,
        Func<Action, Task> runOnUiThread,
        TimeProvider timeProvider,
        SettingsSyncEnvironmentIdentity identity,
        string clientVersion,
        IReadOnlyList<SettingsSyncDocument>? additionalDocuments = null,
        ISettingsSyncPackageSource? packages = null)
    {
        _store = store;
        _configuration = configuration;
        _runOnUiThread = runOnUiThread;
        _time = timeProvider;
        _clientVersion = clientVersion;
        _packages = packages;

        // Loads this environment's saved identity or creates it from the given one; its Os is
        // handed to the key-binding document.
        _environment = SettingsSyncEnvironmentIdentity.LoadOrCreate(store, identity);
        _settings = new SettingsSyncSettingsDocument(configuration);

        // The settings document comes first, so it leads wherever _documents order decides, as in
        // ComputeStatus; the key-binding document joins only when commands are given.
        List<SettingsSyncDocument> documents = [_settings];
        if (commands is not null)
            documents.Add(new SettingsSyncKeymapDocument(commands, _environment.Os));
        documents.AddRange(additionalDocuments ?? []);

        // A part directly in another syncing part's folder is confused with that part,
        // which carries its own content and would be overwritten.
        CheckPartPrefixes(documents);

        // Handlers attached here are detached again in Dispose, which also disposes every
        // document.
        _documents = [.. documents];
        foreach (SettingsSyncDocument document in _documents)
        {
            document.LocalChanged += OnLocalChanged;
            if (document is SettingsSyncCompositeDocument split)
                split.LocalChangeSuspected += OnLocalChangeSuspected;
            document.LocalSourceAdded += OnLocalSourceAdded;
        }

        // A static callback with the service passed as state, so the timer captures nothing; each
        // firing triggers a partial cycle.
        _periodicTimer = _time.CreateTimer(static state =>
        {
            SettingsSyncService self = (SettingsSyncService)state!;
            self.Trigger(full: false);
        }, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // Published before any account arrives, so an enabled state file shows SignedOut until the
        // subscription supplies the account.
        PublishStatus();
        // Subscribed last: a source that emits its current value on subscription calls
        // OnAccountChanged at once, and every field that method uses is set by then.
        _accountSubscription = accounts.Subscribe(OnAccountChanged);
    }

    public IReadOnlyReactiveProperty<SettingsSyncStatus> Status => _status;

    public string EnvironmentId => _environment.Id;

    public string EnvironmentName
    {
        get
        {
            // Read under _gate because ReloadEnvironmentName replaces the name under the same
            // lock.
            lock (_gate)
            {
                return _environment.Name;
            }
        }
    }

    /// <summary>
    /// A new array on each read, so a caller cannot change the service's list.
    /// </summary>
    public IReadOnlyList<string> Documents => [.. _documents.Select(static document => document.Name)];

    internal Task LastTriggeredSync
    {
        get
        {
            // Under _gate because Trigger replaces the task under it.
            lock (_gate)
            {
                return _triggeredSync;
            }
        }
    }

    /// <summary>
    /// The service for the signed-in account of the application, or <see langword="null"/> when
    /// its files in the home cannot be used.
    /// </summary>
    internal static SettingsSyncService? Create(
        GalvoliaApiApplication app,
        GlobalConfiguration configuration,
        ContextCommandManager? commands,
        string homeDirectory,
        IReadOnlyList<SettingsSyncDocument>? additionalDocuments = null)
    {
        try
        {
            string version = GalvoliaApplication.Version;
            string deviceName = NativeOAuthClient.DeviceName(System.Environment.MachineName);
            // A signed-out user maps to a null account; each signed-in emission builds a new
            // account and server for the user's profile id.
            IObservable<SettingsSyncAccount?> accounts = app.AuthenticatedUser.Select(user => user is null
                ? null
                : new SettingsSyncAccount(user.Profile.Id, new ApiSettingsSyncServer(app, user, deviceName, version)));

            return new SettingsSyncService(
                new SettingsSyncLocalStore(homeDirectory, GalvoliaApiApplication.SettingsSyncServerKey),
                configuration,
                commands,
                accounts,
                RunOnUiThread,
                TimeProvider.System,
                SettingsSyncEnvironmentIdentity.ForThisMachine(homeDirectory, null),
                version,
                additionalDocuments,
                new ApiSettingsSyncPackageSource(app));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only file errors are caught; the extra documents are disposed here because no
            // service exists to own them.
            Log.CreateLogger<SettingsSyncService>().LogError(exception,
                "Settings sync is unavailable, because its files in the home could not be used.");
            foreach (SettingsSyncDocument document in additionalDocuments ?? [])
                document.Dispose();
            return null;
        }
    }

    private static Task RunOnUiThread(Action action)
    {
        // On the window thread the action runs inline and a completed task is returned; elsewhere
        // the returned task completes once the dispatcher has run it.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }

    /// <summary>
    /// The documents the account keeps in the cloud.
    /// </summary>
    public async Task<SettingsSyncCloudSummary> GetCloudSummaryAsync(CancellationToken cancellationToken = default)
    {
        // Throws SignedOut before any request when no account is signed in.
        SettingsSyncAccount account = RequireAccount();
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);

        // The linked token ends the listing when either the caller cancels or the service is
        // disposed.
        IReadOnlyList<SettingsSyncDocumentInfo> documents = await account.Server.ListAsync(cancellation.Token)
            .ConfigureAwait(false);
        return new SettingsSyncCloudSummary(documents);
    }

    /// <summary>
    /// The environments the account knows, from the copy in the local files.
    /// </summary>
    public IReadOnlyList<SettingsSyncEnvironmentInfo> GetEnvironments()
    {
        // The cached environments copy is read under the store lock; a missing copy passes null
        // content, and this environment's id is passed along with it.
        SettingsSyncCachedDocument? document = _store.Locked(() => _store.ReadDocument(SettingsSyncEnvironmentsDocument.DocumentName));
        return SettingsSyncEnvironmentsDocument.Read(document?.Content, _environment.Id);
    }

    /// <summary>
    /// Whether a name can be sent as it is, once trimmed.
    /// </summary>
    /// <param name="name">The name a user typed, before trimming it.</param>
    public static bool IsValidEnvironmentName(string name)
    {
        // Example: "  Studio  " trims to 6 characters and passes; blanks trim to 0 and fail, as do
        // 81 or more characters or a tab inside the name.
        string trimmed = name.Trim();
        int length = trimmed.Length;
        return length > 0 && length <= MaxEnvironmentNameLength && !trimmed.Any(char.IsControl);
    }

    /// <summary>
    /// A synced value in every environment, which is not its
    /// <see cref="GlobalConfiguration"/>.
    /// </summary>
    public SettingsSyncKeyValues GetKeyValues(string key) => GetKeyValues(new[] { key }).GetValueOrDefault(key)!;

    /// <summary>
    /// <inheritdoc cref="GetKeyValues(string)"/> As many as are asked at once, with one read of
    /// the local files.
    /// </summary>
    public IReadOnlyDictionary<string, SettingsSyncKeyValues> GetKeyValues(IReadOnlyCollection<string> keys)
    {
        (SettingsSyncCachedDocument? document, SettingsSyncOutboxEntry[] pending) = _store.Locked(() =>
        {
            // State, outbox and cached settings are read in one store lock, so the pending entries
            // match the copy they are laid over.
            SettingsSyncStateFile state = _store.ReadState();
            SettingsSyncOutboxFile outbox = _store.ReadOutbox();
            // Pending entries count only when the outbox belongs to the account in the state file.
            return (_store.ReadDocument(SettingsSyncSettingsDocument.DocumentName), PendingOf(outbox, state.AccountId, SettingsSyncSettingsDocument.DocumentName).ToArray());
        });

        return SettingsSyncSettingsDocument.ReadKeys(document?.Content, pending, keys, _environment.Id);
    }

    /// <summary>
    /// Applies the value to the configuration on the window thread.
    /// </summary>
    private Task ApplyLocallyAsync(string key, JsonNode value) =>
        _runOnUiThread(() =>
        {
            // Only the one key is applied, and the UI culture event is raised just when that key
            // was actually applied.
            SettingsSyncApplyResult result = _settings.ApplyValues(
                new Dictionary<string, JsonNode?> { [key] = value });

            if (result.AppliedKeys.Contains(SettingsSyncSettingsDocument.UICultureKey))
                RaiseUICultureChanged();
        });

    private void RecordSettingsWrite(SettingsSyncWrite write)
    {
        // The record holds exactly one write, so false here means settings are not recording.
        if (!Record(_settings, _ => [write]))
            throw new InvalidOperationException("Settings sync is off for settings.");

        ScheduleDebouncedSync();
    }

    private static void RequireSharedKey(string key)
    {
        if (!SettingsSyncScopes.IsShared(key))
            throw new ArgumentException($"{key} is not a Shared setting.", nameof(key));
    }

    private SettingsSyncAccount RequireAccount() =>
        Volatile.Read(in _account) ?? throw new SettingsSyncException(SettingsSyncErrorKind.SignedOut);

    private SettingsSyncDocument[] SelectDocuments(IReadOnlyCollection<string>? names)
    {
        if (names is null)
            return _documents;

        // Every name is checked before filtering, so one unknown name throws and nothing is
        // selected.
        foreach (string name in names)
        {
            if (Array.TrueForAll(_documents, document => document.Name != name))
                throw new ArgumentException($"Settings sync has no document named {name}.", nameof(names));
        }

        // The result follows _documents' order, not the order asked, and a name given twice yields
        // its document once.
        return _documents.Where(document => names.Contains(document.Name)).ToArray();
    }

    private static void CheckPartPrefixes(IReadOnlyList<SettingsSyncDocument> documents)
    {
        SettingsSyncCompositeDocument[] composites = documents.OfType<SettingsSyncCompositeDocument>().ToArray();
        // "environments" joins the names because it syncs as a document of its own.
        string[] names = [.. documents.Select(static document => document.Name), SettingsSyncEnvironmentsDocument.DocumentName];

        foreach (SettingsSyncCompositeDocument composite in composites)
        {
            string prefix = composite.PartPrefix;
            // A part is told apart from the documents and the other composites' parts by its prefix,
            // so the prefix is not empty and starts no name of a document or another prefix.
            bool isEmpty = prefix.Length == 0;
            // A composite's own name counts too: one named "extensions" with the prefix "ext" is
            // rejected.
            bool isShadowed = names.Any(name => name.StartsWith(prefix, StringComparison.Ordinal));
            // Only a longer prefix of another composite is tested here; the reverse case is caught
            // when the loop reaches that composite, and equal prefixes fail on both.
            bool isNested = composites.Any(other => !ReferenceEquals(other, composite)
                && other.PartPrefix.StartsWith(prefix, StringComparison.Ordinal));
            if (isEmpty || isShadowed || isNested)
                throw new ArgumentException($"{composite.Name} cannot keep its parts under \"{prefix}\".", nameof(documents));
        }
    }

    /// <summary>
    /// The document has changes that its notifications have not reported. <see langword="true"/>
    /// when that could not be told, so that the change still reaches the cloud.
    /// </summary>
    private bool HasUnrecordedChanges(SettingsSyncDocument document)
    {
        // Only a composite can change in ways its notifications miss; any other document counts as
        // having none.
        if (document is not SettingsSyncCompositeDocument composite)
            return false;

        try
        {
            return composite.HasLocalChanges();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not tell whether {Document} changed here.", document.Name);
            return true;
        }
    }

    /// <summary>
    /// A local change may have happened in a part that the document cannot report. The debounce
    /// coalesces it with the notified changes.
    /// </summary>
    private void OnLocalChangeSuspected(SettingsSyncCompositeDocument document)
    {
        try
        {
            // Nothing is recorded here; only a debounced cycle is scheduled, and only while the
            // document is recording.
            if (_store.Locked(() => IsRecording(_store.ReadState(), document.Name)))
                ScheduleDebouncedSync();
        }
        catch (Exception exception)
        {
            // Errors are logged rather than thrown back into the document's event.
            _logger.LogError(exception, "Could not start a settings sync cycle for a change of {Document}.", document.Name);
        }
    }

    private SettingsSyncPartsLeftLocal? PartsLeftLocal(SettingsSyncStateFile state)
    {
        foreach (SettingsSyncDocument document in _documents)
        {
            // Non-composites and documents that are off are passed over.
            if (document is not SettingsSyncCompositeDocument split || !IsDocumentEnabled(state, split.Name))
                continue;

            // IsDocumentEnabled has proven that the entry exists.
            SettingsSyncDocumentState info = state.Documents[split.Name]!;
            // Null counts are not above zero: PartsTooLarge 2 with PartsOverLimit null reports
            // this document, while 0 and null pass it by.
            if (info.PartsTooLarge is > 0 || info.PartsOverLimit is > 0)
                return new SettingsSyncPartsLeftLocal(split.Name, info.PartsTooLarge, info.PartsOverLimit);
        }

        // Null when no enabled composite left parts behind; otherwise the first one in _documents
        // order was returned above.
        return null;
    }

    private sealed partial class SettingsSyncStoppedException : Exception
    {
        /// <summary>
        /// Why sync stopped, for example CloudDataDeleted when a composite's cloud document is gone
        /// while not enabling.
        /// </summary>
        public SettingsSyncStopReason Reason { get; }
    }
}

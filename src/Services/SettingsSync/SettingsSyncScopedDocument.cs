/*
 * Keeps a set of configuration sections in step with a cloud document whose "values" object maps
 * each flat "Section.Member" key to slots: a shared "default" and an "environments" object holding
 * per-environment values. Local state is captured by serializing each section; merging starts from
 * a copy of the cloud content, overlays pending outbox entries in sequence order and then folds
 * local values in. Applying populates each section from an edited copy of its own JSON. Sections
 * registered with Track get a baseline snapshot, and their change notifications are diffed against
 * it to produce local changes, except during an apply on the same thread or while recording is
 * suspended. Values a section will not take are remembered per key until the cloud offers a
 * different value or the user changes that setting.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Text.Json.Nodes;
using Galvolia.Configuration;
using Galvolia.Logging;
using Galvolia.Serialization;
using Microsoft.Extensions.Logging;

namespace Galvolia.Api.Services.SettingsSync;

internal abstract class SettingsSyncScopedDocument : SettingsSyncDocument, ISettingsSyncFileDocument
{
    private const string ValuesProperty = "values";
    private const string DefaultProperty = "default";
    private const string EnvironmentsProperty = "environments";

    private readonly ILogger _logger = Log.CreateLogger<SettingsSyncScopedDocument>();
    private readonly object _gate = new();
    /// <summary>
    /// Baseline JSON per section name; only sections present here turn change notifications into
    /// recorded changes.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _lastSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Per flat key, the cloud value a section last refused, so the same value is not pushed again
    /// on every apply.
    /// </summary>
    private readonly Dictionary<string, JsonNode?> _rejected = new(StringComparer.Ordinal);

    /// <summary>
    /// Managed thread id of an apply in progress, 0 when none; lets OnSectionChanged ignore
    /// notifications caused by the apply itself.
    /// </summary>
    private int _applyingThread;
    /// <summary>
    /// Nesting count from SuspendRecording; recording is off while it is above zero.
    /// </summary>
    private int _suspended;

    protected readonly record struct Section(string Name, ConfigurationBase Config);

    protected abstract IReadOnlyList<Section> Sections { get; }
    protected abstract SettingsSyncKeyRules Rules { get; }

    #region SettingsSyncDocument

    /// <summary>
    /// Flattens every section into "Section.Member" keys and keeps only the keys the rules sync,
    /// deep-cloning each value so the result does not share nodes with the serialized section.
    /// </summary>
    public override JsonObject CaptureLocal()
    {
        var result = new JsonObject();
        foreach ((string name, ConfigurationBase config) in Sections)
        {
            foreach (KeyValuePair<string, JsonNode?> pair in Serialize(config))
            {
                if (Rules.IsSynced($"{name}.{pair.Key}", out SettingSyncScope scope))
                {
                    result[$"{name}.{pair.Key}"] = pair.Value?.DeepClone();
                }
            }
        }

        return result;
    }

    public override JsonObject Merge(
        JsonObject cloud,
        JsonObject local,
        IReadOnlyList<SettingsSyncOutboxEntry> pending,
        SettingsSyncMergeContext context)
    {
        // The outbox is overlaid before local values are considered, so a pending write counts as
        // an existing cloud value in the branches below.
        JsonObject result = CopyOrCreate(cloud);
        JsonObject values = GetOrAddObject(result, ValuesProperty);
        Overlay(Rules, values, pending, context.EnvironmentId, context.Environments);

        string slotEnvironment = context.EnvironmentId;
        foreach (KeyValuePair<string, JsonNode?> pair in local)
        {
            string key = pair.Key;
            JsonNode? value = pair.Value;
            // TryGetSlots adds empty slots for a key the cloud lacks, and fails for a key whose
            // node is not an object, which is then left untouched.
            if (Rules.IsSynced(key, out SettingSyncScope scope)
                && TryGetSlots(values, key, out JsonObject slots))
            {
                // Choosing to replace the cloud makes the local value the shared default and drops
                // this environment's own value, so the new default is what wins here.
                if (scope == SettingSyncScope.All
                    && context.EnableChoice is SettingsSyncEnableChoice.ReplaceCloud)
                {
                    slots[DefaultProperty] = value?.DeepClone();
                    RemoveOwnValue(slots, slotEnvironment);
                }
                else if (scope == SettingSyncScope.All
                    && (slots.ContainsKey(DefaultProperty) || HasOwnValue(slots, slotEnvironment)))
                {
                }
                else if (scope == SettingSyncScope.All)
                {
                    // No cloud value exists yet, so the local value seeds the shared default.
                    slots[DefaultProperty] = value?.DeepClone();
                }
                else if (scope == SettingSyncScope.OwnEnvironmentOnly
                    && context.EnableChoice is not null)
                {
                    GetOrAddObject(slots, EnvironmentsProperty)[slotEnvironment] = value?.DeepClone();
                }
                else if (scope == SettingSyncScope.OwnEnvironmentOnly && !HasOwnValue(slots, slotEnvironment))
                {
                    // Without an enable choice, a local value fills this environment's slot only
                    // when the cloud has none for it.
                    GetOrAddObject(slots, EnvironmentsProperty)[slotEnvironment] = value?.DeepClone();
                }
            }
        }

        return result;
    }

    public override SettingsSyncApplyResult Apply(
        JsonObject content,
        SettingsSyncMergeContext context,
        IReadOnlySet<string> keep)
    {
        var decided = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // Content without an object under "values" applies an empty set, which changes nothing.
        if (content[ValuesProperty] is JsonObject values)
        {
            foreach (KeyValuePair<string, JsonNode?> pair in values)
            {
                string key = pair.Key;
                JsonNode? slots = pair.Value;
                // Keys in keep are left at their local value; a key whose slots hold neither an
                // own value nor a default is not touched either.
                if (!keep.Contains(key)
                    && slots is JsonObject slotsObject
                    && Rules.IsSynced(key, out _)
                    && TryGetEffectiveValue(slotsObject, context.EnvironmentId, out JsonNode? value))
                {
                    decided[key] = value;
                }
            }
        }

        return ApplyValues(decided);
    }

    public override IEnumerable<SettingsSyncWrite> ToWrites(
        SettingsSyncLocalChange change,
        SettingsSyncEditScope scope,
        IReadOnlySet<string> splitKeys)
    {
        // A key that is not synced here produces no writes.
        if (!Rules.IsSynced(change.Key, out SettingSyncScope scopeKind))
        {
            yield break;
        }

        // An environment-only setting always writes this environment's slot, whatever edit scope
        // the user chose.
        if (scopeKind == SettingSyncScope.OwnEnvironmentOnly)
        {
            yield return new SettingsSyncWrite(
                change.Key, SettingsSyncSlot.Environment, change.Value, change.Removed);
            yield break;
        }

        switch (scope)
        {
            case SettingsSyncEditScope.AllEnvironments:
                yield return new SettingsSyncWrite(
                    change.Key, SettingsSyncSlot.Default, change.Value, change.Removed);
                // Making the value the default also clears this environment's own value.
                yield return new SettingsSyncWrite(
                    change.Key, SettingsSyncSlot.Environment, null, Removed: true);
                break;
            case SettingsSyncEditScope.ThisEnvironment:
                yield return new SettingsSyncWrite(
                    change.Key, SettingsSyncSlot.Environment, change.Value, change.Removed);
                break;
            // With no explicit scope, a key this environment has already split off keeps writing
            // its own slot; any other key writes the shared default.
            default:
                bool split = splitKeys.Contains(change.Key);
                yield return new SettingsSyncWrite(
                    change.Key,
                    split ? SettingsSyncSlot.Environment : SettingsSyncSlot.Default,
                    change.Value,
                    change.Removed);
                break;
        }
    }

    #endregion

    #region ISettingsSyncFileDocument

    /// <summary>
    /// Wraps the captured local values in the same "values" shape, but with flat values rather than
    /// default/environment slots.
    /// </summary>
    public JsonObject ExportToFile()
    {
        return new JsonObject { [ValuesProperty] = CaptureLocal() };
    }

    public bool IsFilePart(JsonObject part)
    {
        return part[ValuesProperty] is JsonObject;
    }

    /// <summary>
    /// Returns the values the import changed on keys that existed before it, as local changes, so
    /// the caller can record them as overrides.
    /// </summary>
    public IReadOnlyList<SettingsSyncLocalChange> ImportFromFile(JsonObject part, SettingsSyncFileImportContext context)
    {
        var imported = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        JsonObject values = part[ValuesProperty] as JsonObject ?? new JsonObject();
        foreach ((string key, JsonNode? value) in values)
        {
            // Environment-only values are taken from the file only when it came from this same
            // environment.
            if (Rules.IsSynced(key, out SettingSyncScope scope)
                && (scope != SettingSyncScope.OwnEnvironmentOnly || context.SameEnvironment))
            {
                imported[key] = value;
            }
        }

        // Only the values the file names are applied; every other value is kept.
        JsonObject before = CaptureLocal();
        ApplyValues(imported);
        JsonObject after = CaptureLocal();

        var overrides = new List<SettingsSyncLocalChange>();
        // Keys that appear only after the import have no previous value and are not reported.
        foreach ((string key, JsonNode? value) in after)
        {
            if (before.TryGetPropertyValue(key, out JsonNode? previous)
                && !SettingsSyncJson.DeepEquals(previous, value))
            {
                overrides.Add(new SettingsSyncLocalChange(key, value?.DeepClone(), Removed: false));
            }
        }

        return overrides;
    }

    #endregion

    /// <summary>
    /// Reads the current local value of one synced key by finding the section its "Section.Member"
    /// form belongs to; false when the key is not synced or matches no section.
    /// </summary>
    internal bool TryGetLocalValue(string key, out JsonNode? value)
    {
        value = null;
        if (!Rules.IsSynced(key, out SettingSyncScope scope))
        {
            return false;
        }

        foreach ((string name, ConfigurationBase config) in Sections)
        {
            if (TryGetMember(name, key, out string? member))
            {
                return Serialize(config).TryGetPropertyValue(member, out value);
            }
        }

        return false;
    }

    // The slotEnvironment does not have to be this device's environment: an entry written for another
    // environment goes to that environment's slot when the rules allow it.
    internal static void Overlay(
        SettingsSyncKeyRules rules,
        JsonObject values,
        IEnumerable<SettingsSyncOutboxEntry> entries,
        string environmentId,
        IReadOnlySet<string>? environments = null)
    {
        // Entries are replayed in sequence order so the latest write to a slot wins.
        foreach (SettingsSyncOutboxEntry entry in entries.OrderBy(entry => entry.Sequence))
        {
            if (!rules.IsSynced(entry, out SettingSyncScope entryScope))
            {
                continue;
            }

            string slotEnvironment = environmentId;
            // An entry for another environment is taken only as an environment-slot write, only
            // when the rules allow writing for other environments, and only for a known
            // environment when a set is given.
            if (entry.EnvironmentId is { } entryEnvironment && entryEnvironment != environmentId)
            {
                if (entry.Slot != SettingsSyncSlot.Environment
                    || !rules.CanWriteForOtherEnvironments(entry.Key)
                    || (environments is not null && !environments.Contains(entryEnvironment)))
                {
                    continue;
                }

                slotEnvironment = entryEnvironment;
            }

            // Creates empty slots for a missing key; the key is dropped again at the end of the
            // loop if nothing was written into it.
            if (!TryGetSlots(values, entry.Key, out JsonObject slots))
            {
                continue;
            }

            switch (entry.Slot)
            {
                case SettingsSyncSlot.Environment:
                    // Removing the last environment value also drops the "environments" object,
                    // via RemoveOwnValue.
                    if (entry.Removed)
                    {
                        RemoveOwnValue(slots, slotEnvironment);
                    }
                    else
                    {
                        GetOrAddObject(slots, EnvironmentsProperty)[slotEnvironment] = entry.Value?.DeepClone();
                    }

                    break;
                // A default write for an environment-only setting is ignored.
                case SettingsSyncSlot.Default when entryScope == SettingSyncScope.All && entry.Removed:
                    slots.Remove(DefaultProperty);
                    break;
                case SettingsSyncSlot.Default when entryScope == SettingSyncScope.All:
                    slots[DefaultProperty] = entry.Value?.DeepClone();
                    break;
                // Every marks a value as chosen for the whole account: the default becomes the
                // value and the per-environment ones stop winning.
                case SettingsSyncSlot.Every when entryScope == SettingSyncScope.All && !entry.Removed:
                    slots[DefaultProperty] = entry.Value?.DeepClone();
                    slots.Remove(EnvironmentsProperty);
                    break;
            }

            // Keeps the content free of keys whose slots ended up empty, including ones
            // TryGetSlots just created.
            if (slots.Count == 0)
            {
                values.Remove(entry.Key);
            }
        }
    }

    /// <summary>
    /// Deletes one environment's own values from every key; returns true when at least one was
    /// removed.
    /// </summary>
    internal static bool RemoveEnvironment(JsonObject content, string environmentId)
    {
        if (content[ValuesProperty] is not JsonObject values)
        {
            return false;
        }

        bool removed = false;
        // Iterates a snapshot so keys can be removed from values inside the loop.
        foreach ((string key, JsonNode? slots) in values.ToArray())
        {
            if (slots is JsonObject slotsObject && RemoveOwnValue(slotsObject, environmentId))
            {
                removed = true;
                // A key left with no default and no environment values is removed entirely.
                if (slotsObject.Count == 0)
                {
                    values.Remove(key);
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Lists the shared keys on which this environment has its own value; ToWrites routes unscoped
    /// edits of these keys to the environment slot.
    /// </summary>
    internal static IEnumerable<string> SplitKeysOf(
        SettingsSyncKeyRules rules,
        JsonObject content,
        string environmentId)
    {
        if (content[ValuesProperty] is not JsonObject values)
        {
            return [];
        }

        // The query is lazy, so it reads values when enumerated, not when this method returns.
        return values
            .Where(pair => pair.Value is JsonObject slots
                && HasOwnValue(slots, environmentId)
                && rules.IsSynced(pair.Key, out SettingSyncScope scope)
                && scope == SettingSyncScope.All)
            .Select(pair => pair.Key);
    }

    // Only the slots of the requested keys are copied rather than all of `content`.
    internal static Dictionary<string, SettingsSyncKeyValues> ReadKeys(
        SettingsSyncKeyRules rules,
        JsonObject? content,
        IEnumerable<SettingsSyncOutboxEntry> pending,
        IEnumerable<string> keys,
        string environmentId)
    {
        // Unsynced keys are dropped here and are absent from the result.
        var scopes = new Dictionary<string, SettingSyncScope>(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            if (rules.IsSynced(key, out SettingSyncScope scope))
            {
                scopes[key] = scope;
            }
        }

        JsonObject? values = content?[ValuesProperty] as JsonObject;
        // Copies only the requested keys' slots, so overlaying the pending entries does not alter
        // content.
        var overlayBase = new JsonObject();
        foreach (string key in scopes.Keys)
        {
            if (values is not null && values.TryGetPropertyValue(key, out JsonNode? slots))
            {
                overlayBase[key] = slots?.DeepClone();
            }
        }

        // No environment set is passed, so entries for other environments are admitted whenever
        // the rules allow writing for them.
        Overlay(rules, overlayBase, pending.Where(entry => scopes.ContainsKey(entry.Key)), environmentId);

        var result = new Dictionary<string, SettingsSyncKeyValues>(scopes.Count, StringComparer.Ordinal);
        foreach ((string key, SettingSyncScope scope) in scopes)
        {
            JsonObject? slots = overlayBase[key] as JsonObject;
            var overrides = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
            if (slots?[EnvironmentsProperty] is JsonObject perEnvironment)
            {
                foreach ((string id, JsonNode? value) in perEnvironment)
                {
                    overrides[id] = value?.DeepClone();
                }
            }

            // hasDefault separates a missing default from a default that is JSON null, since both
            // would otherwise read as null.
            bool hasDefault = slots?.TryGetPropertyValue(DefaultProperty, out _) ?? false;
            result[key] = new SettingsSyncKeyValues(
                key,
                scope,
                environmentId,
                hasDefault,
                hasDefault ? slots![DefaultProperty]?.DeepClone() : null,
                overrides);
        }

        return result;
    }

    /// <summary>
    /// Computes the values that would win for environmentId, after overlaying pending entries
    /// written by thisEnvironmentId; the two ids may differ, for example when viewing another
    /// device.
    /// </summary>
    internal static Dictionary<string, JsonNode?> ReadEnvironment(
        SettingsSyncKeyRules rules,
        JsonObject? content,
        IEnumerable<SettingsSyncOutboxEntry> pending,
        string thisEnvironmentId,
        string environmentId)
    {
        // The deep clone keeps content unchanged by the overlay.
        JsonObject values = content?[ValuesProperty] is JsonObject cloud
            ? (JsonObject)cloud.DeepClone()
            : new JsonObject();
        Overlay(rules, values, pending, thisEnvironmentId);

        var result = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach ((string key, JsonNode? slots) in values)
        {
            // For each key the environment's own value wins over the default; a key with neither
            // is absent from the result.
            if (slots is JsonObject slotsObject
                && rules.IsSynced(key, out SettingSyncScope scope)
                && TryGetEffectiveValue(slotsObject, environmentId, out JsonNode? value))
            {
                result[key] = value?.DeepClone();
            }
        }

        return result;
    }

    #region Change tracking

    /// <summary>
    /// Calls nest: recording resumes only once every returned disposable has been disposed.
    /// </summary>
    internal IDisposable SuspendRecording()
    {
        Interlocked.Increment(ref _suspended);
        return Disposable.Create(() => Interlocked.Decrement(ref _suspended));
    }

    // A value this device's build cannot set is not applied, and is remembered until its cloud
    // value changes, so it is not tried again.
    internal SettingsSyncApplyResult ApplyValues(IReadOnlyDictionary<string, JsonNode?> values)
    {
        var applied = new List<string>();
        foreach (Section section in Sections)
        {
            (string sectionName, ConfigurationBase config) = section;
            // The section is serialized once per call; that snapshot serves both the equality
            // checks and the base of the desired JSON.
            JsonObject current = Serialize(config);
            var pending = new List<(string Field, string Key, JsonNode? Value)>();
            foreach ((string key, JsonNode? value) in values)
            {
                if (!TryGetMember(sectionName, key, out string? field))
                {
                    continue;
                }

                lock (_gate)
                {
                    // A value that already matches the local one needs no apply and also clears
                    // any remembered refusal for that key.
                    if (current.TryGetPropertyValue(field, out JsonNode? equal)
                        && SettingsSyncJson.DeepEquals(equal, value))
                    {
                        _rejected.Remove(key);
                        continue;
                    }

                    // A value identical to the one last refused is skipped; a different cloud
                    // value is tried again.
                    if (!_rejected.TryGetValue(key, out JsonNode? rejected)
                        || !SettingsSyncJson.DeepEquals(rejected, value))
                    {
                        pending.Add((field, key, value));
                    }
                }
            }

            if (pending.Count == 0)
            {
                continue;
            }

            // The desired JSON starts from the full current section so populating it keeps every
            // member not being synced.
            var desired = (JsonObject)current.DeepClone();
            foreach ((string field, _, JsonNode? value) in pending)
            {
                desired[field] = value?.DeepClone();
            }

            // Marks this thread as applying so the change notifications raised by populating are
            // not recorded as user changes.
            _applyingThread = Environment.CurrentManagedThreadId;
            try
            {
                CoreSerializer.PopulateFromJsonObject(config, config.GetType(), desired);
            }
            finally
            {
                _applyingThread = 0;
            }

            foreach ((string setting, Exception exception) in config.TakeDeserializeFailures())
            {
                _logger.LogWarning(
                    exception, "Could not apply the synced {Section}.{Setting}.", sectionName, setting);
            }

            // Re-serializing shows what the section actually accepted; a value it coerced or
            // refused will differ from the one requested.
            JsonObject after = Serialize(config);
            lock (_gate)
            {
                // The baseline is moved only for tracked sections, so the apply itself never shows
                // up as a diff later.
                if (_lastSeen.ContainsKey(sectionName))
                {
                    _lastSeen[sectionName] = after;
                }

                foreach ((string field, string key, JsonNode? value) in pending)
                {
                    // Example: requesting 5 for a member the section clamps to 3 reads back 3, so
                    // the key lands in _rejected with 5 and 5 is not requested again.
                    if (after.TryGetPropertyValue(field, out JsonNode? now)
                        && SettingsSyncJson.DeepEquals(now, value))
                    {
                        _rejected.Remove(key);
                        applied.Add(key);
                    }
                    else
                    {
                        _rejected[key] = value?.DeepClone();
                        _logger.LogWarning(
                            "The synced {Key} could not be set here, so it keeps its value.", key);
                    }
                }
            }

            // Called only for sections that had at least one value to apply.
            OnApplied(section);
        }

        return new SettingsSyncApplyResult(applied);
    }

    /// <summary>
    /// Starts recording changes for a section by storing its current JSON as the baseline.
    /// </summary>
    protected void Track(Section section)
    {
        JsonObject snapshot = Serialize(section.Config);
        lock (_gate)
        {
            _lastSeen[section.Name] = snapshot;
        }
    }

    // Forgetting a section drops its baseline and the cloud values it could not take.
    protected void Forget(Section section)
    {
        lock (_gate)
        {
            _lastSeen.Remove(section.Name);
            // Keys are matched to the section by their "Section.Member" form and copied to an
            // array before removal.
            foreach (string key in _rejected.Keys
                .Where(key => TryGetMember(section.Name, key, out _))
                .ToArray())
            {
                _rejected.Remove(key);
            }
        }
    }

    protected virtual void OnApplied(Section section)
    {
    }

    /// <summary>
    /// Turns a section's change notification into local changes by diffing it against the baseline;
    /// any exception is logged rather than thrown to the notifier.
    /// </summary>
    protected void OnSectionChanged(Section section)
    {
        try
        {
            // Notifications raised on the applying thread come from ApplyValues, which updates the
            // baseline itself.
            if (_applyingThread == Environment.CurrentManagedThreadId)
            {
                return;
            }

            string sectionName = section.Name;
            JsonObject current = Serialize(section.Config);

            JsonObject previous;
            lock (_gate)
            {
                if (!_lastSeen.TryGetValue(sectionName, out previous))
                {
                    // A section that is not tracked records nothing.
                    return;
                }

                _lastSeen[sectionName] = current;
            }

            // The baseline is updated even while suspended, so that importing a backup only
            // overrides the changes the user makes after it rather than the backup itself.
            if (Volatile.Read(ref _suspended) > 0)
            {
                return;
            }

            var changes = new List<SettingsSyncLocalChange>();
            // Only members still present are compared, so a member missing from the new JSON
            // produces no change.
            foreach ((string field, JsonNode? value) in current)
            {
                string key = $"{sectionName}.{field}";
                if (!Rules.IsSynced(key, out SettingSyncScope scope))
                {
                    continue;
                }

                if (!previous.TryGetPropertyValue(field, out JsonNode? old)
                    || !SettingsSyncJson.DeepEquals(old, value))
                {
                    // A user change is what a remembered cloud overwrite stops waiting for.
                    lock (_gate)
                    {
                        _rejected.Remove(key);
                    }

                    changes.Add(new SettingsSyncLocalChange(key, value?.DeepClone(), Removed: false));
                }
            }

            // The list may be empty when nothing synced differs from the baseline.
            OnLocalChanged(changes);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not record a settings change for settings sync.");
        }
    }

    #endregion

    /// <summary>
    /// Matches "Section.Member" with exactly one dot after the section name. Example: section
    /// "Editor" gives "Theme" for "Editor.Theme", but fails for "Editor.A.B" and "EditorX.Y".
    /// </summary>
    private static bool TryGetMember(
        string section, string key, [NotNullWhen(true)] out string? member)
    {
        // The length check comes first so that indexing key at section.Length stays inside the
        // string.
        if (key.Length > section.Length + 1
            && key[section.Length] == '.'
            && key.StartsWith(section, StringComparison.Ordinal)
            && key.IndexOf('.', section.Length + 1) < 0)
        {
            member = key[(section.Length + 1)..];
            return true;
        }

        member = null;
        return false;
    }

    /// <summary>
    /// A missing key gets new empty slots attached to values; an existing non-object node,
    /// including JSON null, fails.
    /// </summary>
    private static bool TryGetSlots(JsonObject values, string key, [NotNullWhen(true)] out JsonObject? slots)
    {
        if (!values.TryGetPropertyValue(key, out JsonNode? node))
        {
            slots = new JsonObject();
            values[key] = slots;
            return true;
        }

        slots = node as JsonObject;
        return slots is not null;
    }

    private static bool HasOwnValue(JsonObject slots, string environmentId)
    {
        return slots[EnvironmentsProperty] is JsonObject perEnvironment
            && perEnvironment.ContainsKey(environmentId);
    }

    /// <summary>
    /// Returns true only when the environment actually had a value; an emptied "environments"
    /// object is removed so the slots can count as empty.
    /// </summary>
    private static bool RemoveOwnValue(JsonObject slots, string environmentId)
    {
        if (slots[EnvironmentsProperty] is not JsonObject perEnvironment
            || !perEnvironment.Remove(environmentId))
        {
            return false;
        }

        if (perEnvironment.Count == 0)
        {
            slots.Remove(EnvironmentsProperty);
        }

        return true;
    }

    /// <summary>
    /// Example: slots {"default":1,"environments":{"a":2}} give 2 for environment "a" and 1 for any
    /// other; without a default, other environments get no value.
    /// </summary>
    private static bool TryGetEffectiveValue(
        JsonObject slots, string environmentId, out JsonNode? value)
    {
        if (slots[EnvironmentsProperty] is JsonObject perEnvironment
            && perEnvironment.TryGetPropertyValue(environmentId, out value))
        {
            return true;
        }

        return slots.TryGetPropertyValue(DefaultProperty, out value);
    }

    private static JsonObject Serialize(ConfigurationBase config)
    {
        return CoreSerializer.SerializeToJsonObject(config);
    }
}

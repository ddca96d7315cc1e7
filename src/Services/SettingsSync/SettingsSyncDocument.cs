/*
 * Base for synced settings documents, each of which captures local settings as a JsonObject. Each
 * document merges cloud, local and pending outbox edits into one object and applies the result
 * back. The static helpers are building blocks for Merge: start from a deep copy of the cloud
 * content, add local keys, then overlay pending edits in sequence order. IsSupported lets callers
 * skip content written with a newer schema.
 */
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// One of the documents that make up synced settings.
///
/// <para>A document is always reduced to a <see cref="JsonObject"/>.</para>
/// </summary>
internal abstract class SettingsSyncDocument : IDisposable
{
    /// <summary>The schema version this client writes in every document.</summary>
    public const int Schema = 1;

    /// <summary>The name used on the server, in logs and in merge decisions.</summary>
    public abstract string Name { get; }

    /// <summary>Reads this document exactly as it is applied locally right now.</summary>
    public abstract JsonObject CaptureLocal();

    /// <summary>
    /// The default ignores scope and splitKeys. A change to key k yields one write of k to the
    /// Default slot, carrying the change's value and removal flag.
    /// </summary>
    public virtual IEnumerable<SettingsSyncWrite> ToWrites(
        SettingsSyncLocalChange change,
        SettingsSyncEditScope scope,
        IReadOnlySet<string> splitKeys)
    {
        // Ordinary documents are self-contained: every local change writes exactly the key which the
        // user changed into the default slot.
        yield return new SettingsSyncWrite(change.Key, SettingsSyncSlot.Default, change.Value, change.Removed, null);
    }

    /// <summary>
    /// Reconciles cloud, local and pending edits into one document.
    /// </summary>
    public abstract JsonObject Merge(
        JsonObject? cloud,
        JsonObject? local,
        IReadOnlyList<SettingsSyncOutboxEntry> pending,
        SettingsSyncMergeContext context);

    /// <summary>Applies merged content to local settings.</summary>
    /// <param name="keep">Keys which must be skipped here.</param>
    public abstract SettingsSyncApplyResult Apply(JsonObject content, SettingsSyncMergeContext context, IReadOnlySet<string> keep);

    /// <summary>
    /// Raised when local settings changed in a way this document watches for.
    /// </summary>
    public event Action<SettingsSyncDocument, IReadOnlyList<SettingsSyncLocalChange>>? LocalChanged;

    /// <summary>Raised after a local source is added.</summary>
    public event Action<SettingsSyncDocument>? LocalSourceAdded;

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Empty change lists are dropped so that subscribers never run for a no-op.
    /// </summary>
    protected void OnLocalChanged(IReadOnlyList<SettingsSyncLocalChange> changes)
    {
        if (changes.Count > 0)
        {
            LocalChanged?.Invoke(this, changes);
        }
    }

    protected void OnLocalSourceAdded() => LocalSourceAdded?.Invoke(this);

    /// <summary>Starts the merged object from a copy of the accepted cloud content.</summary>
    internal static JsonObject CopyOrCreate(JsonObject? cloud)
    {
        // A deep clone keeps later edits from altering the caller's cloud object. Without it, a
        // node could not be re-parented, since a JsonNode has at most one parent.
        JsonObject merged = cloud is null ? new JsonObject() : (JsonObject)cloud.DeepClone();
        // A schema that is missing or set to JSON null is stamped with this client's version, 1.
        if (merged["schema"] is null)
        {
            merged["schema"] = Schema;
        }
        return merged;
    }

    /// <summary>
    /// Applies defaults-slot pending edits (oldest first) on top of a merged document.
    /// <paramref name="accepts"/> filters keys down to this document's own.
    /// </summary>
    protected static void OverlayDefaults(
        JsonObject target,
        IEnumerable<SettingsSyncOutboxEntry> pending,
        Func<string, bool> accepts)
    {
        // Entries are sorted by Sequence, so the latest edit to a key wins; for example, setting
        // x=1 and then removing x leaves x absent.
        foreach (SettingsSyncOutboxEntry entry in pending.OrderBy(e => e.Sequence))
        {
            if (entry.Slot != SettingsSyncSlot.Default || !accepts(entry.Key))
            {
                continue;
            }
            if (entry.Removed)
            {
                target.Remove(entry.Key);
            }
            else
            {
                // A null Value that is not marked Removed keeps the key and stores a JSON null.
                // Cloning is needed because the outbox entry's node may already have a parent.
                target[entry.Key] = entry.Value?.DeepClone();
            }
        }
    }

    /// <summary>
    /// Copies every key in <paramref name="local"/> into <paramref name="target"/>.
    ///
    /// <para>Keys <paramref name="target"/> already holds are skipped, unless <paramref name="choice"/>
    /// is <see cref="SettingsSyncEnableChoice.ReplaceCloud"/>, in which case the local value is taken
    /// everywhere.</para>
    /// </summary>
    protected static void AddLocalEntries(JsonObject target, JsonObject local, SettingsSyncEnableChoice? choice)
    {
        // For example, target {a:1} and local {a:2,b:3} give {a:1,b:3}, or {a:2,b:3} with
        // ReplaceCloud. Keys found only in target stay either way.
        bool replace = choice == SettingsSyncEnableChoice.ReplaceCloud;
        foreach ((string key, JsonNode? value) in local)
        {
            if (replace || !target.ContainsKey(key))
            {
                target[key] = value?.DeepClone();
            }
        }
    }

    internal static JsonObject GetOrAddObject(JsonObject parent, string name)
    {
        // An existing value that is not an object, such as a number, is overwritten by the new
        // empty object.
        if (parent[name] is JsonObject existing)
        {
            return existing;
        }

        JsonObject created = new();
        parent[name] = created;
        return created;
    }

    /// <summary>True when a cloud or pending document carries a schema this client understands.</summary>
    internal static bool IsSupported(JsonObject content)
    {
        // A missing version is accepted and assumed current.
        if (content["schema"] is JsonValue schema)
        {
            // Content with schema 1 or 0 is accepted, and schema 2 is rejected.
            if (schema.TryGetValue<int>(out int version) && version <= Schema)
            {
                return true;
            }
            // Non-integral numbers are compared as doubles: 0.5 passes and 1.5 fails.
            return schema.TryGetValue<double>(out double fractional) && fractional <= Schema;
        }
        // A schema that is absent, JSON null, or an object or array is treated as missing and
        // accepted.
        return true;
    }
}

/*
 * The files of settings sync in the home, one folder per server: the state, the outbox, the cached
 * copy of each document, this environment's identity and the suggested packages. Locked runs its
 * callback under one lock per folder, in this process and, through a lock file, across processes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed class SettingsSyncLocalStore
{
    /// <summary>
    /// Web defaults, plus enums written as their names, for every file this store reads and writes.
    /// </summary>
    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// One monitor per folder path, shared by every store in this process and never removed; paths
    /// are compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, object> s_locks = new(StringComparer.Ordinal);

    private readonly string _directory;
    private readonly object _lock;
    /// <summary>
    /// Nesting depth of Locked on the thread that holds _lock; only the outermost call opens the
    /// lock file.
    /// </summary>
    private int _depth;

    public SettingsSyncLocalStore(string homeDirectory, string serverKey)
    {
        // The server key is escaped so it stays one folder name, for example "a/b" becomes
        // "a%2Fb". CreateDirectory also makes the parent folders.
        _directory = Path.Combine(homeDirectory, "settings-sync", Uri.EscapeDataString(serverKey));
        Directory.CreateDirectory(Path.Combine(_directory, "documents"));
        lock (s_locks)
        {
            if (!s_locks.TryGetValue(_directory, out object? gate))
                s_locks[_directory] = gate = new object();
            _lock = gate;
        }
    }

    public T Locked<T>(Func<T> read)
    {
        lock (_lock)
        {
            // Nested calls on the same thread hold the file already.
            using FileStream? file = _depth++ == 0 ? OpenLockFile() : null;
            // The depth drops in finally, before the lock file is disposed at the end of the lock
            // block, which frees the file for other processes.
            try
            {
                return read();
            }
            finally
            {
                _depth--;
            }
        }
    }

    public void Locked(Action write) => Locked(() => { write(); return true; });

    /// <summary>
    /// A missing file reads as a fresh default object here and for the outbox and suggested
    /// packages, while a missing environment file reads as null.
    /// </summary>
    public SettingsSyncStateFile ReadState() => Read<SettingsSyncStateFile>("state.json") ?? new();

    public void WriteState(SettingsSyncStateFile state) => Write("state.json", state);

    public SettingsSyncOutboxFile ReadOutbox() => Read<SettingsSyncOutboxFile>("outbox.json") ?? new();

    public void WriteOutbox(SettingsSyncOutboxFile outbox) => Write("outbox.json", outbox);

    public SettingsSyncEnvironmentFile? ReadEnvironment() => Read<SettingsSyncEnvironmentFile>("environment.json");

    public void WriteEnvironment(SettingsSyncEnvironmentFile environment) => Write("environment.json", environment);

    public SettingsSyncSuggestedPackagesFile ReadSuggestedPackages() =>
        Read<SettingsSyncSuggestedPackagesFile>("suggested-packages.json") ?? new();

    public void WriteSuggestedPackages(SettingsSyncSuggestedPackagesFile file) => Write("suggested-packages.json", file);

    public SettingsSyncCachedDocument? ReadDocument(string name) => Read<SettingsSyncCachedDocument>(DocumentFile(name));

    public void WriteDocument(string name, long revision, System.Text.Json.Nodes.JsonObject content) =>
        Write(DocumentFile(name), new SettingsSyncCachedDocument { Revision = revision, Content = content });

    /// <summary>
    /// Removes only the cached documents; the state, outbox, environment and suggested-package
    /// files stay.
    /// </summary>
    public void DeleteDocuments()
    {
        foreach (string file in Directory.EnumerateFiles(Path.Combine(_directory, "documents")))
            File.Delete(file);
    }

    /// <summary>
    /// Escaping keeps a name like "pkg/a" in one file, "pkg%2Fa.json", inside the documents folder.
    /// </summary>
    private static string DocumentFile(string name) => Path.Combine("documents", Uri.EscapeDataString(name) + ".json");

    private T? Read<T>(string file) where T : class
    {
        string path = Path.Combine(_directory, file);
        // Text that is not valid JSON for T throws to the caller.
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), s_options) : null;
    }

    private void Write<T>(string file, T value)
    {
        string path = Path.Combine(_directory, file);
        string temporary = path + ".tmp";
        // The text goes to a .tmp file first and only then replaces the target, so a failure while
        // writing leaves the previous file in place.
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, s_options));
        File.Move(temporary, path, overwrite: true);
    }

    private FileStream OpenLockFile()
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // FileShare.None makes any other open of this file fail with IOException while the
                // stream is held.
                return new FileStream(Path.Combine(_directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 200)
            {
                // Up to 200 failed opens are waited out, 25 ms each, about 5 seconds in all; the
                // IOException of the 201st try reaches the caller.
                Thread.Sleep(25);
            }
        }
    }
}

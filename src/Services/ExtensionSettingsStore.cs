/*
 * Keeps every extension's settings in one JSON object keyed by the extension type's full name, and
 * writes it to a shared settings file. Save serializes settings, stores them in the object and
 * writes them out, all under _gate. Restore deep-copies the saved node under the same gate, then
 * fills the settings object outside it. Lookups fall back to the type's former names. The
 * file-path constructor loads the file first; the JsonObject constructor uses the given object
 * and, when persist is false, never writes.
 */
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Galvolia.Configuration;
using Galvolia.Extensibility;
using Galvolia.Serialization;

namespace Galvolia.Api.Services;

public sealed class ExtensionSettingsStore
{
    private const string FileName = "extensionsSettings.json";

    private readonly string? _fileName;
    /// <summary>
    /// True only in the file-path constructor; it makes SaveAll merge into the file's current
    /// contents instead of overwriting them.
    /// </summary>
    private readonly bool _readFromFile;

    public ExtensionSettingsStore()
        : this(Path.Combine(Helper.AppRoot, FileName))
    {
    }

    private readonly object _gate = new();
    private JsonObject _json = new();

    internal ExtensionSettingsStore(string fileName)
    {
        _fileName = fileName;
        _readFromFile = true;
        // If the file is missing or does not hold a JSON object, _json stays empty.
        RestoreAll();
    }

    internal ExtensionSettingsStore(JsonObject json, bool persist)
    {
        _json = json;
        _fileName = persist ? Path.Combine(Helper.AppRoot, FileName) : null;
    }

    private void SaveAll(string key, JsonObject settings)
    {
        if (_fileName == null)
        {
            return;
        }

        if (!_readFromFile)
        {
            // _json was supplied by the caller; persist the whole object as-is.
            JsonHelper.JsonSave(_json, _fileName);
            return;
        }

        // Lock-then-RMW: the cross-process file lock closes the window between reading the in-memory cache
        // and the final save where a peer process could delete or re-create an extension's settings.
        using (ConfigurationFileLock.TryAcquire(_fileName))
        {
            if (JsonObjectFile.TryRead(_fileName) is JsonObject fresh)
            {
                // Only this extension's key is replaced in the freshly read object, so other keys
                // written by a peer process survive. The clone is needed because settings is
                // already a child of _json, and a JsonNode can have only one parent.
                fresh[key] = settings.DeepClone();
                JsonHelper.JsonSave(fresh, _fileName);
                return;
            }

            // If the file cannot be read as an object, the whole in-memory cache is written
            // instead.
            JsonHelper.JsonSave(_json, _fileName);
        }
    }

    private void RestoreAll()
    {
        JsonObject? restored = JsonHelper.JsonRestore(_fileName) as JsonObject;
        if (restored != null)
        {
            _json = restored;
        }
    }

    public void Restore(Extension extension, ExtensionSettings settings)
    {
        JsonObject? json;
        lock (_gate)
        {
            // Renames resolve to the saved state, and the deep copy must complete under this store's single
            // serialization gate because a concurrent Save replaces the nested node being copied.
            json = FindSaved(extension.GetType())?.DeepClone() as JsonObject;
        }

        if (json != null)
        {
            CoreSerializer.PopulateFromJsonObject(settings, json);
        }
    }

    public void Save(Extension extension, ExtensionSettings settings)
    {
        string key = extension.GetType().FullName!;
        JsonObject settingsJson = CoreSerializer.SerializeToJsonObject(settings);
        lock (_gate)
        {
            // Writes under the current full name only, so entries under former names stay in the
            // file.
            _json[key] = settingsJson;
            SaveAll(key, settingsJson);
        }
    }

    // Settings are keyed by extension type, so a renamed or moved type keeps its settings under its
    // former names.
    private JsonObject? FindSaved(Type extensionType)
    {
        // The current name wins; if its value exists but is not an object, such as an array, the
        // result is null and former names are not tried.
        if (_json.TryGetPropertyValue(extensionType.FullName!, out JsonNode? saved))
        {
            return saved as JsonObject;
        }

        foreach (JsonDiscriminator.FormerTypeName formerName in TypeFormat.GetFormerNames(extensionType))
        {
            if (_json[formerName.FullName] is JsonObject formerSaved)
            {
                return formerSaved;
            }
        }

        return null;
    }
}

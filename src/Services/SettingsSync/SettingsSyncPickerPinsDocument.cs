/*
 * Syncs the pinned items of several pickers as one settings document named "picker-pins", stored
 * in the cloud under a "pins" object keyed by preference key. Each preference holds its pins as a
 * JSON array of strings, and every read goes through ReadLocal and Names, which keep only the
 * string entries. Local edits to these keys are forwarded through OnLocalChanged. Merge combines
 * cloud and device pins, and Apply writes cloud lists back into preferences. Export and import
 * move the same lists through a settings file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvolia.Configuration;
using Galvolia.Logging;
using Microsoft.Extensions.Logging;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed class SettingsSyncPickerPinsDocument : SettingsSyncDocument, ISettingsSyncFileDocument
{
    public const string DocumentName = "picker-pins";
    internal const string PinsProperty = "pins";

    /// <summary>
    /// Only these preference keys are captured, merged, applied or imported; edits to any other key
    /// are ignored.
    /// </summary>
    internal static readonly IReadOnlyList<string> Keys =
    [
        "FontManager.PinnedItems",
        "LibraryService.PinnedItems",
        "FFmpegEncoder.VideoCodec.PinnedItems",
        "FFmpegEncoder.AudioCodec.PinnedItems",
        "OutputPicker.PinnedProfiles",
        "OutputPicker.PinnedPresets"
    ];

    private readonly DefaultPreferences _preferences;
    private readonly ILogger _logger = Log.CreateLogger<SettingsSyncPickerPinsDocument>();

    public SettingsSyncPickerPinsDocument(DefaultPreferences preferences)
    {
        _preferences = preferences;
        // The subscription lasts until Dispose removes it.
        preferences.Edited += OnPreferenceEdited;
    }

    public override string Name => DocumentName;

    public override void Dispose()
    {
        _preferences.Edited -= OnPreferenceEdited;
    }

    public override JsonObject CaptureLocal()
    {
        var result = new JsonObject();
        foreach (var key in Keys)
        {
            // Every key is present in the capture, with an empty array when nothing is pinned or
            // the stored value cannot be read.
            result[key] = ToJson(ReadLocal(key));
        }

        return result;
    }

    public override JsonObject Merge(
        JsonObject cloud,
        JsonObject local,
        IReadOnlyList<SettingsSyncOutboxEntry> pending,
        SettingsSyncMergeContext context)
    {
        // The result starts as a copy of the cloud content with a "pins" object ensured. Without
        // enabling, the device's pins are not merged in, and only the pending entries for this
        // document's keys are passed to OverlayDefaults.
        var result = CopyOrCreate(cloud);
        var cloudPins = GetOrAddObject(result, PinsProperty);
        if (context.IsEnabling)
        {
            // Turning sync on merges the device's pins into the account's: the account's order is kept and
            // the device's pins it lacks are appended. A cloud value that is not a list is left as it is.
            foreach (var key in Keys)
            {
                if (cloudPins[key] is not null and not JsonArray)
                {
                    continue;
                }

                if (cloudPins[key] is not JsonArray cloudList)
                {
                    cloudPins[key] = cloudList = [];
                }

                var known = new HashSet<string>(Names(cloudList), StringComparer.Ordinal);
                // Example: cloud ["a","b"] and local ["b","c"] become ["a","b","c"]. Names are
                // compared by ordinal value, so "A" and "a" are both kept.
                foreach (var name in Names(local[key] as JsonArray))
                {
                    if (known.Add(name))
                    {
                        cloudList.Add(name);
                    }
                }
            }
        }

        OverlayDefaults(cloudPins, pending, key => Keys.Contains(key));
        return result;
    }

    public override SettingsSyncApplyResult Apply(JsonObject content, SettingsSyncMergeContext context, IReadOnlySet<string> keep)
    {
        try
        {
            if (content[PinsProperty] is not JsonObject pins)
            {
                return SettingsSyncApplyResult.None;
            }

            var changed = new List<string>();
            foreach (var key in Keys)
            {
                // Keys in keep, and keys whose cloud value is missing or is not a list, leave the
                // local preference untouched.
                if (keep.Contains(key) || pins[key] is not JsonArray list)
                {
                    continue;
                }

                var pinned = Names(list);
                // Order counts: ["b","a"] against a local ["a","b"] is a change and overwrites the
                // local value.
                if (!pinned.SequenceEqual(ReadLocal(key), StringComparer.Ordinal))
                {
                    _preferences.SetWithoutNotifying(key, JsonSerializer.Serialize(pinned));
                    changed.Add(key);
                }
            }

            // Any failure is logged and reported as no change, so a bad document never stops the
            // rest of the sync.
            return changed.Count == 0 ? SettingsSyncApplyResult.None : new(changed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not apply the synced pinned items.");
            return SettingsSyncApplyResult.None;
        }
    }

    public JsonObject ExportToFile()
    {
        return new JsonObject { [PinsProperty] = CaptureLocal() };
    }

    public bool IsFilePart(JsonObject part)
    {
        return part[PinsProperty] is JsonObject;
    }

    public IReadOnlyList<SettingsSyncLocalChange> ImportFromFile(JsonObject part, SettingsSyncFileImportContext context)
    {
        var result = new List<SettingsSyncLocalChange>();
        // A part without a "pins" object imports nothing, because every key is then skipped.
        if (part[PinsProperty] is not JsonObject pins)
        {
            pins = [];
        }

        foreach (var key in Keys)
        {
            if (pins[key] is not JsonArray list)
            {
                continue;
            }

            // The file's pins are added where this device does not have them, in the file's order, after
            // its own. No pin is removed.
            var local = ReadLocal(key);
            var known = new HashSet<string>(local, StringComparer.Ordinal);
            // Example: local ["a","b"] and file ["b","c","a","d","c"] add ["c","d"]. The set also
            // drops repeats inside the file.
            var added = Names(list).Where(known.Add).ToArray();
            if (added.Length == 0)
            {
                continue;
            }

            string[] merged = [.. local, .. added];
            _preferences.SetWithoutNotifying(key, JsonSerializer.Serialize(merged));
            // Only the keys that gained pins are returned, each with its full merged list.
            result.Add(new(key, ToJson(merged)));
        }

        return result;
    }

    private void OnPreferenceEdited(string key)
    {
        try
        {
            if (Keys.Contains(key))
            {
                // The whole current list is reported, not just the difference from the previous
                // value.
                OnLocalChanged([new(key, ToJson(ReadLocal(key)))]);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failure here never reaches the code that
            // raised Edited.
            _logger.LogError(ex, "Could not record a change of the pinned items for settings sync.");
        }
    }

    private string[] ReadLocal(string key)
    {
        try
        {
            // A missing preference reads as "[]". Malformed JSON gives an empty list, and so does
            // valid JSON that is not an array.
            return Names(JsonNode.Parse(_preferences.Get(key, "[]")) as JsonArray);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string[] Names(JsonArray? list)
    {
        // Entries that are not strings are dropped; for example, ["a",1,null,"b"] gives ["a","b"].
        return list?
            .Select(item => (item as JsonValue)?.TryGetValue<string>(out var name) == true ? name : null)
            .OfType<string>()
            .ToArray()
            ?? [];
    }

    private static JsonArray ToJson(IEnumerable<string> names)
    {
        return new JsonArray(names.Select(name => (JsonNode)name).ToArray());
    }
}

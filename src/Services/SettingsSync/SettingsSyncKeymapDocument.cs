/*
 * The key bindings as the document "keybindings": one object per platform maps each command to its
 * gesture, so that installs on other platforms keep their own bindings.
 */
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// Subscribes to the command manager's binding changes when built and unsubscribes in Dispose, so
/// each instance must be disposed to stop reporting changes.
/// </summary>
internal sealed class SettingsSyncKeymapDocument : SettingsSyncDocument
{
    private readonly ContextCommandManager _commands;
    private readonly string _os;
    /// <summary>
    /// Set while Apply writes bindings, so that the BindingChanged events those writes raise are
    /// not reported back as local changes.
    /// </summary>
    private bool _applying;

    public SettingsSyncKeymapDocument(ContextCommandManager commands, string os)
    {
        _commands = commands;
        _os = os;
        commands.BindingChanged += OnBindingChanged;
    }

    public override string Name => "keybindings";

    public override JsonObject CaptureLocal()
    {
        JsonObject bindings = [];
        foreach ((string command, string gesture) in _commands.Bindings)
            bindings[command] = gesture;
        return bindings;
    }

    public override JsonObject Merge(JsonObject? cloud, JsonObject? local,
        IReadOnlyList<SettingsSyncOutboxEntry> pending, SettingsSyncMergeContext context)
    {
        // Only the object under this platform's key is worked on, and other platforms' objects
        // pass through from the cloud copy unchanged. Pending entries go through OverlayDefaults
        // with every key accepted, then, when there is a local capture, through AddLocalEntries
        // with the enable choice.
        JsonObject merged = CopyOrCreate(cloud);
        JsonObject bindings = GetOrAddObject(merged, _os);
        OverlayDefaults(bindings, pending, static _ => true);
        if (local is not null)
            AddLocalEntries(bindings, local, context.EnableChoice);
        return merged;
    }

    public override SettingsSyncApplyResult Apply(JsonObject content, SettingsSyncMergeContext context, IReadOnlySet<string> keep)
    {
        if (content[_os] is not JsonObject bindings)
            return SettingsSyncApplyResult.None;

        List<string> applied = [];
        _applying = true;
        try
        {
            foreach ((string command, JsonNode? gesture) in bindings)
            {
                // Commands in keep, and gestures that are not string values, are skipped. Commands
                // missing from the object keep their current binding.
                if (keep.Contains(command) || gesture is not JsonValue value || !value.TryGetValue(out string? text))
                    continue;
                _commands.SetBinding(command, text);
                applied.Add(command);
            }
        }
        finally
        {
            _applying = false;
        }

        return new SettingsSyncApplyResult(applied);
    }

    public override void Dispose() => _commands.BindingChanged -= OnBindingChanged;

    private void OnBindingChanged(string command)
    {
        if (_applying)
            return;
        string? gesture = _commands.Bindings.GetValueOrDefault(command);
        // A command left without a binding is reported as removed, with a null gesture.
        OnLocalChanged([new SettingsSyncLocalChange(command, gesture, Removed: gesture is null)]);
    }
}

/*
 * Lets another install's settings be edited in a private copy of GlobalConfiguration and records
 * each edit for that install. The constructor copies the source section by section, applies the
 * other install's values through a SettingsSyncSettingsDocument and then subscribes to its
 * LocalChanged. OnLocalChanged turns edits of keys the other install already has into
 * Environment-slot writes for TryRecordForEnvironment and mirrors them into _values. Refresh
 * rereads and reapplies the values and raises Changed. A null reread or a refused record ends the
 * session and raises Ended once, while Dispose stops it without raising Ended.
 */
using System.Text.Json.Nodes;

using Galvolia.Configuration;
using Galvolia.Logging;
using Galvolia.Serialization;

using Microsoft.Extensions.Logging;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed class SettingsSyncEnvironmentEditSession : IDisposable
{
    private readonly SettingsSyncService _service;
    private readonly SettingsSyncSettingsDocument _recorder;
    /// <summary>
    /// Holds the other install's keys and values; its keys decide which edits are written, Refresh
    /// replaces it and OnLocalChanged updates it.
    /// </summary>
    private Dictionary<string, JsonNode?> _values;
    private bool _ended;
    private readonly ILogger _logger = Log.CreateLogger<SettingsSyncEnvironmentEditSession>();

    internal SettingsSyncEnvironmentEditSession(
        SettingsSyncService service,
        GlobalConfiguration source,
        string environmentId,
        Dictionary<string, JsonNode?> values)
    {
        _service = service;
        _values = values;
        EnvironmentId = environmentId;
        Configuration = Copy(source);
        _recorder = new SettingsSyncSettingsDocument(Configuration);
        // Values are applied before LocalChanged is subscribed, so any change raised while
        // applying them is not handled as an edit.
        _recorder.ApplyValues(values);
        _recorder.LocalChanged += OnLocalChanged;
    }

    public event EventHandler? Ended;

    public event EventHandler? Changed;

    public string EnvironmentId { get; }

    public GlobalConfiguration Configuration { get; }

    public bool IsEnded => _ended;

    public bool HasValue(string key)
    {
        return _values.ContainsKey(key);
    }

    public bool TryGetValue(string key, out JsonNode? value)
    {
        return _values.TryGetValue(key, out value);
    }

    public IDisposable SuspendRecording()
    {
        return _recorder.SuspendRecording();
    }

    public void Refresh()
    {
        if (_ended)
        {
            return;
        }

        Dictionary<string, JsonNode?>? values;
        try
        {
            // IO and access errors are logged and leave the session running with its old values;
            // other exceptions propagate to the caller.
            values = _service.ReadEnvironmentValues(EnvironmentId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not read another environment's settings again.");
            return;
        }

        if (values is null)
        {
            End();
            return;
        }

        _values = values;
        _recorder.ApplyValues(values);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        Stop();
    }

    private void End()
    {
        if (Stop())
        {
            Ended?.Invoke(this, EventArgs.Empty);
        }
    }

    private bool Stop()
    {
        if (_ended)
        {
            return false;
        }

        // Setting _ended before the cleanup makes any later Stop return false, so End raises Ended
        // at most once.
        _ended = true;
        _recorder.LocalChanged -= OnLocalChanged;
        _recorder.Dispose();
        _service.RemoveEditSession(this);
        return true;
    }

    private void OnLocalChanged(
        SettingsSyncDocument document,
        IReadOnlyList<SettingsSyncLocalChange> changes)
    {
        if (_ended)
        {
            return;
        }

        var writes = new List<SettingsSyncWrite>();
        foreach (var change in changes)
        {
            // Own-environment-only keys are not written, and a key the other environment lacks is not added.
            if (SettingsSyncScopes.IsOwnEnvironmentOnly(change.Key) || !_values.ContainsKey(change.Key))
            {
                _logger.LogDebug("A change of {Key} is not written for another environment.", change.Key);
                continue;
            }

            writes.Add(new SettingsSyncWrite(change.Key, SettingsSyncSlot.Environment, change.Value, change.Removed));
            // A deep clone is stored because a JsonNode can have only one parent, so change.Value
            // is not attached here.
            _values[change.Key] = change.Value?.DeepClone();
        }

        // When the service refuses the record, the session ends, although _values already holds
        // the new values.
        if (writes.Count > 0 && !_service.TryRecordForEnvironment(EnvironmentId, writes))
        {
            End();
        }
    }

    private static GlobalConfiguration Copy(GlobalConfiguration source)
    {
        var copy = new GlobalConfiguration();
        // Zip pairs sections by position, so both configurations must list their sections in the
        // same order, and it stops at the shorter list.
        foreach (var ((_, from), (_, target)) in source.Sections.Zip(copy.Sections))
        {
            CoreSerializer.PopulateFromJsonObject(target, target.GetType(), CoreSerializer.SerializeToJsonObject(from));
            target.TakeDeserializeFailures();
        }

        return copy;
    }
}

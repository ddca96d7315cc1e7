/*
 * Free-form preferences kept as strings by key. Set raises Edited; SetWithoutNotifying does not,
 * for values that arrive from sync.
 */
namespace Galvolia.Configuration;

internal sealed class DefaultPreferences
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public event Action<string>? Edited;

    public string Get(string key, string defaultValue)
    {
        lock (_values) { return _values.GetValueOrDefault(key, defaultValue); }
    }

    public void Set(string key, string value)
    {
        SetWithoutNotifying(key, value);
        Edited?.Invoke(key);
    }

    public void SetWithoutNotifying(string key, string value)
    {
        lock (_values) { _values[key] = value; }
    }
}

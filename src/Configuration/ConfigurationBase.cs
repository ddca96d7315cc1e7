/*
 * A section of the global configuration: its settings are public reactive properties, whose
 * changes the section reports through Changed. Values that a populate could not take are kept
 * until TakeDeserializeFailures reads them.
 */
using System.ComponentModel;
using System.Reactive.Concurrency;

using Reactive.Bindings;

namespace Galvolia.Configuration;

internal abstract class ConfigurationBase
{
    private readonly List<(string Setting, Exception Exception)> _failures = [];

    public event EventHandler? Changed;

    /// <summary>Every setting of the section, in declaration order.</summary>
    internal IEnumerable<(string Name, IReactiveProperty Property)> Settings =>
        GetType().GetProperties()
            .Where(property => typeof(IReactiveProperty).IsAssignableFrom(property.PropertyType))
            .Select(property => (property.Name, (IReactiveProperty)property.GetValue(this)!));

    protected ReactiveProperty<T> Setting<T>(T initial)
    {
        // Raised on the thread that sets the value, so settings sync can tell its own populate apart.
        ReactiveProperty<T> property = new(ImmediateScheduler.Instance, initial, ReactivePropertyMode.DistinctUntilChanged);
        ((INotifyPropertyChanged)property).PropertyChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        return property;
    }

    internal void AddDeserializeFailure(string setting, Exception exception)
    {
        lock (_failures) { _failures.Add((setting, exception)); }
    }

    public IReadOnlyList<(string Setting, Exception Exception)> TakeDeserializeFailures()
    {
        lock (_failures)
        {
            (string, Exception)[] taken = [.. _failures];
            _failures.Clear();
            return taken;
        }
    }
}

/*
 * Wraps an observable as a read-only reactive property whose incoming values are serialized on one
 * lock. The slim property keeps the latest value and raises PropertyChanged, which is re-raised
 * with this wrapper as sender. Each value is also forwarded into a one-item replay subject, so a
 * new subscriber immediately receives the latest value. Dispose takes the same lock, so it cannot
 * interleave with a value being delivered.
 */
using Reactive.Bindings;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.ComponentModel;

namespace Galvolia.Api;

internal sealed class SynchronizedReadOnlyReactiveProperty<T> : IReadOnlyReactiveProperty<T>
{
    private readonly object _gate;
    private readonly ReadOnlyReactivePropertySlim<T> _property;
    private readonly ReplaySubject<T> _notifications;
    private readonly IDisposable _forwardSubscription;

    public SynchronizedReadOnlyReactiveProperty(IObservable<T> source)
    {
        _gate = new();
        _notifications = new(1);
        lock (_gate)
        {
            _property = new(source.Synchronize(_gate));
            _forwardSubscription = _property.Subscribe(_notifications);
            _property.PropertyChanged += OnPropertyChanged;
        }
    }

    public T Value => _property.Value;

    object? IReadOnlyReactiveProperty.Value => Value;

    public event PropertyChangedEventHandler? PropertyChanged;

    public IDisposable Subscribe(IObserver<T> observer)
    {
        // After disposal a subscriber gets OnCompleted at once instead of the replayed value.
        if (_property.IsDisposed)
        {
            observer.OnCompleted();
            return Disposable.Empty;
        }

        return _notifications.Subscribe(observer);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _property.PropertyChanged -= OnPropertyChanged;
            _property.Dispose();
            _forwardSubscription.Dispose();
            PropertyChanged = null;
        }
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        PropertyChanged?.Invoke(this, args);
    }
}

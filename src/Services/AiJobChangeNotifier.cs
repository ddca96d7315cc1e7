/*
 * Sends a change signal with no data to subscribers through a Subject, with one lock so that
 * signals and disposal never interleave. Signals sent after disposal are dropped.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Galvolia.Api.Services;

internal sealed class AiJobChangeNotifier : IGalvoliaApiResource, IDisposable
{
    private readonly Subject<Unit> _source = new();
    private readonly object _gate = new();
    private bool _disposed;

    /// <summary>
    /// AsObservable hides the subject, so subscribers cannot push signals themselves.
    /// </summary>
    public IObservable<Unit> Changes => _source.AsObservable();

    public void Notify()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _source.OnNext(Unit.Default);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Completion is sent before disposing, so subscribers see the stream end.
            _source.OnCompleted();
            _source.Dispose();
        }
    }
}

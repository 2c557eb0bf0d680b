namespace Keyence.VSSdk;

using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Keyence.VSSdk.Infrastructure;

/// <summary>
/// Hook for subscribing to new execution results.
/// </summary>
public class VSResultAccess
{
    private ResultTracker? _resultTracker;
    private Subject<VSResult>? _resultSubject;
    private IObservable<VSResult>? _resultStream;
    private Action<VSResult>? _resultCallback;

    internal VSResultAccess(ResultTracker? resultTracker)
    {
        _resultTracker = resultTracker;
    }

    /// <summary>
    /// Rebinds to a new ResultTracker. If ResultStream has been created,
    /// moves its callback to the new tracker so the observer continues receiving results.
    /// </summary>
    internal void Reinitialize(ResultTracker? newResultTracker)
    {
        // Only a created ResultStream is moved. The callback is unregistered from the old tracker
        // before the swap, so existing subscribers keep receiving results from the new tracker.
        if (_resultSubject != null)
        {
            _resultTracker!.Unregister(_resultCallback!);
            _resultTracker = newResultTracker;
            _resultCallback = r => _resultSubject.OnNext(r);
            _resultTracker!.Register(_resultCallback, VSResultGeneration.Recent);
        }
        else
        {
            _resultTracker = newResultTracker;
        }
    }

    public IObservable<VSResult> ResultStream
    {
        get
        {
            // Created once; repeated gets share one subject and one Recent registration.
            if (_resultStream == null)
            {
                _resultSubject = new Subject<VSResult>();
                _resultCallback = r => _resultSubject.OnNext(r);
                _resultTracker!.Register(_resultCallback, VSResultGeneration.Recent);
                _resultStream = _resultSubject.AsObservable();
            }
            return _resultStream;
        }
    }

    public void Refresh()
    {
        // Passes true, where RunRetest passes false.
        _resultTracker!.NotifySubscribers(true);
    }

    public IObservable<VSResult> HistoryStream(VSResultGeneration generation)
    {
        // Nothing is registered until subscription. Each subscriber gets its own callback, which
        // Reinitialize does not move.
        return Observable.Create<VSResult>(observer =>
        {
            // Capture the tracker so that the same instance is unregistered on dispose.
            var tracker = _resultTracker!;
            Action<VSResult> callback = r => observer.OnNext(r);
            tracker.Register(callback, generation);
            return Disposable.Create(() => tracker.Unregister(callback));
        });
    }
}

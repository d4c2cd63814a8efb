using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Combines a changing set of sources into one sequence. Each subscriber gets its own
    /// subscription to every source, so a cold source runs once per subscriber plus once for
    /// completion tracking.
    /// </summary>
    public sealed class MergedObservable<T> : IObservable<T>
    {
        private readonly object _gate;
        private readonly bool _completeWhenEmpty;
        private readonly List<IObservable<T>> _observables;
        /// <summary>
        /// Each observer maps to the token that ends all of its source subscriptions when its
        /// handle is disposed.
        /// </summary>
        private readonly Dictionary<IObserver<T>, CancellationTokenSource> _observers;

        public MergedObservable(bool completeWhenEmpty)
        {
            _gate = new Object();
            _completeWhenEmpty = completeWhenEmpty;
            _observables = new List<IObservable<T>>();
            _observers = new Dictionary<IObserver<T>, CancellationTokenSource>();
        }

        /// <summary>
        /// Watches one source only to learn when it terminates. Values reach observers through
        /// their own subscriptions.
        /// </summary>
        private sealed class CompletionObserver : IObserver<T>
        {
            private readonly MergedObservable<T> _parent;
            private readonly IObservable<T> _observed;

            public CompletionObserver(MergedObservable<T> parent, IObservable<T> observed)
            {
                _parent = parent;
                _observed = observed;
            }
            public void OnNext(T value)
            {

            }

            public void OnCompleted()
            {
                // Observer callbacks run while the gate is held, so they must not block on another
                // thread that needs the gate.
                lock (_parent._gate)
                {
                    _parent._observables.Remove(_observed);
                    // Completion is sent only when completeWhenEmpty is set and the last remaining
                    // source ends.
                    if (!_parent._completeWhenEmpty || _parent._observables.Count != 0) return;
                    // A copy, since an observer may dispose its handle from its callback.
                    foreach (var observer in new List<IObserver<T>>(_parent._observers.Keys))
                    {
                        observer.OnCompleted();
                    }
                }

            }

            /// <summary>
            /// Any source's error is forwarded to every current observer. The per-observer
            /// subscriptions hide errors, so this is the only path errors take.
            /// </summary>
            public void OnError(Exception error)
            {
                lock (_parent._gate)
                {
                    // The failed source is over too, like a completed one.
                    _parent._observables.Remove(_observed);
                    foreach (var observer in new List<IObserver<T>>(_parent._observers.Keys))
                    {
                        observer.OnError(error);
                    }
                }
            }
        }

        public void AddObservable(IObservable<T> obs)
        {
            lock (_gate)
            {
                // The source is listed before its completion observer subscribes. A source that
                // completes synchronously can then still be found and removed; the lock is
                // re-entrant.
                _observables.Add(obs);
                foreach (var pair in _observers)
                {
                    // Existing observers start receiving the new source immediately.
                    obs.SubscribeHideErrors(pair.Key.OnNext, pair.Value.Token);
                }
                obs.Subscribe(new CompletionObserver(this, obs));
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_gate)
            {
                var cts = new CancellationTokenSource();
                foreach (var obs in _observables)
                {
                    obs.SubscribeHideErrors(observer.OnNext, cts.Token);
                }
                _observers.Add(observer, cts);
                // Disposing cancels the observer's subscriptions to every source, including
                // sources added later.
                return Disposable.Create(() =>
                {
                    lock (_gate)
                    {
                        cts.Cancel();
                        _observers.Remove(observer);
                    }
                });
            }
        }
    }
}

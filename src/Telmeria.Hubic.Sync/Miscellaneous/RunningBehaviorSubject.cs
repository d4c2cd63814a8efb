using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// A subject that remembers each value until the observable the selector built for it
    /// terminates. New subscribers first receive every value still running.
    /// </summary>
    public sealed class RunningBehaviorSubject<T, U> : ISubject<T>
    {
        private readonly object _gate = new Object();
        private IObserver<T>[] _observers;
        /// <summary>
        /// Observers and running values are replaced, never mutated, so a snapshot taken under the
        /// lock can be iterated outside it.
        /// </summary>
        private T[] _runningValues;
        private Func<T, IObservable<U>> _observableSelector;
        private bool _isStopped;
        private Exception _exception;
        private bool _isDisposed;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Removes its value from the running set when the inner observable completes or fails.
        /// Errors count as completion.
        /// </summary>
        private sealed class NestedObserver : IObserver<U>
        {
            private readonly RunningBehaviorSubject<T, U> _subject;
            private readonly T _toRemove;

            public NestedObserver(RunningBehaviorSubject<T, U> subject, T toRemove)
            {
                _subject = subject;
                _toRemove = toRemove;
            }

            public void OnCompleted()
            {
                lock (_subject._gate)
                {
                    // Removes only the first equal entry, so a value pushed twice stays running
                    // until both inner observables finish.
                    _subject._runningValues = ArrayRemove(_subject._runningValues, _toRemove);
                }
            }

            public void OnError(Exception error)
            {
                OnCompleted();
            }

            public void OnNext(U value)
            {
            }
        }

        private class Subscription : IDisposable
        {
            private readonly RunningBehaviorSubject<T, U> _subject;
            private IObserver<T> _observer;

            public Subscription(RunningBehaviorSubject<T, U> subject, IObserver<T> observer)
            {
                _subject = subject;
                _observer = observer;
            }

            /// <summary>
            /// Does nothing once the subject is disposed or this subscription was already disposed.
            /// </summary>
            public void Dispose()
            {
                if (_observer != null)
                {
                    lock (_subject._gate)
                    {
                        if (!_subject._isDisposed && _observer != null)
                        {
                            _subject._observers = ArrayRemove(_subject._observers, _observer);
                            _observer = null;
                        }
                    }
                }
            }
        }

        public RunningBehaviorSubject(Func<T, IObservable<U>> observableSelector)
        {
            _runningValues = new T[0];
            _observers = new IObserver<T>[0];
            _observableSelector = observableSelector;
            _cts = new CancellationTokenSource();
        }

        public bool HasObservers
        {
            get
            {
                var observers = _observers;
                return observers != null && observers.Length > 0;
            }
        }

        /// <summary>
        /// Only the first terminal call notifies, and later terminal calls are ignored. Observers
        /// are notified outside the lock from the detached array.
        /// </summary>
        public void OnCompleted()
        {

            IObserver<T>[] os = null;
            lock (_gate)
            {
                CheckDisposed();
                if (!_isStopped)
                {
                    os = this._observers;
                    this._observers = new IObserver<T>[0];
                    this._isStopped = true;
                }
            }

            if (os != null)
            {
                foreach (var observer in os)
                    observer.OnCompleted();
            }
        }

        /// <summary>
        /// The error is kept so that late subscribers receive it.
        /// </summary>
        public void OnError(Exception error)
        {
            if (error == null)
                throw new ArgumentNullException("error");
            IObserver<T>[] os = null;
            lock (_gate)
            {
                CheckDisposed();
                if (!_isStopped)
                {
                    os = this._observers;
                    this._observers = new IObserver<T>[0];
                    this._isStopped = true;
                    this._exception = error;
                }
            }

            if (os != null)
            {
                foreach (var observer in os)
                    observer.OnError(error);
            }
        }

        public void OnNext(T value)
        {
            IObserver<T>[] os = null;
            lock (_gate)
            {
                CheckDisposed();
                if (!_isStopped)
                {
                    // The value is added before subscribing. An inner observable that completes
                    // synchronously re-enters the lock and finds the value to remove.
                    _runningValues = ArrayAdd(_runningValues, value);
                    // The selector runs while the gate is held. The shared token ends every inner
                    // subscription when the subject is disposed. If it throws, nothing will remove
                    // the value, so it leaves the running set here.
                    try
                    {
                        _observableSelector(value).Subscribe(new NestedObserver(this, value), _cts.Token);
                    }
                    catch
                    {
                        _runningValues = ArrayRemove(_runningValues, value);
                        throw;
                    }
                    os = _observers;
                }
            }
            if (os != null)
            {
                foreach (var observer in os)
                {
                    observer.OnNext(value);
                }
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (observer == null)
                throw new ArgumentNullException("observer");

            Exception ex = null;
            lock (_gate)
            {
                CheckDisposed();
                if (!_isStopped)
                {
                    _observers = ArrayAdd(_observers, observer);
                    // Running values are replayed while the gate is held, so the new observer
                    // cannot see a later OnNext before them.
                    foreach (var runningValue in _runningValues)
                        observer.OnNext(runningValue);
                    return new Subscription(this, observer);
                }
                else
                    ex = _exception;
            }

            // A stopped subject replays its error, or completion, and returns an empty handle.
            if (ex != null)
            {
                observer.OnError(ex);
            }
            else
                observer.OnCompleted();

            return Disposable.Empty;
        }

        private void CheckDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(string.Empty);
        }

        /// <summary>
        /// Cancels every inner subscription. After this every public call except HasObservers
        /// throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _cts.Cancel();
                _cts.Dispose();
                _isDisposed = true;
                _observers = null;
                _runningValues = new T[0];
                _exception = null;
            }
        }

        private static Titems[] ArrayAdd<Titems>(Titems[] data, Titems value)
        {
            Titems[] results = new Titems[data.Length + 1];
            Array.Copy(data, results, data.Length);
            results[data.Length] = value;
            return results;
        }

        /// <summary>
        /// Uses Equals on each element (null equals null), and returns the same array when the
        /// value is absent.
        /// </summary>
        private static Titems[] ArrayRemove<Titems>(Titems[] data, Titems value)
        {
            int index = -1;
            for (index = 0; index < data.Length; index++)
            {
                if (Equals(data[index], value))
                    break;
            }

            if (index < 0 || index >= data.Length)
                return data;

            Titems[] results = new Titems[data.Length - 1];
            Array.Copy(data, 0, results, 0, index);
            Array.Copy(data, index + 1, results, index, data.Length - index - 1);
            return results;
        }
    }
}

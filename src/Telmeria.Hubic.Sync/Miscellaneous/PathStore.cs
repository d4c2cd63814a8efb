using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Tracks paths currently in use. Equality follows the comparer supplied here.
    /// </summary>
    internal sealed class PathStore
    {
        private readonly ISet<string> _store;

        public PathStore(StringComparer comparer)
        {
            _store = new HashSet<string>(comparer);
        }

        /// <summary>
        /// Returns false and a null reservation if the path is already held. Disposing the
        /// reservation releases the path.
        /// </summary>
        public bool TryReserve(string path, out IDisposable reservation)
        {
            lock(this)
            {
                if (_store.Add(path))
                {
                    reservation = Disposable.Create(() => Release(path));
                    return true;
                }
                reservation = null;
                return false;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException if the path is already reserved.
        /// </summary>
        public IDisposable Reserve(string path)
        {
            IDisposable disposable;
            if (!TryReserve(path, out disposable)) throw new InvalidOperationException();
            return disposable;
        }

        /// <summary>
        /// Drops every reservation at once. Reservations handed out earlier are not told.
        /// </summary>
        public void Clear()
        {
            lock(this)
            {
                _store.Clear();
            }
        }

        private void Release(string path)
        {
            lock(this)
            {
                _store.Remove(path);
            }
        }
    }
}

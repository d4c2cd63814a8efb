using System.Linq;
using System.Reactive.Concurrency;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.AI
{
    using System;
    using System.Collections.Generic;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using Telmeria.Hubic.Interface;

    /// <summary>
    /// This queue implements an optimization scheme when synchronization operations are submitted
    /// one after another (within a certain time window). Paths of a same container are merged together
    /// This allows to send much fewer requests to AI since these ones are grouped and knowing
    /// consecutives ancestor/descendant paths beforehand.
    /// </summary>
    internal sealed partial class SynchronizationQueue : IDisposable
    {
        private const int FLUSH_DELAY = 5000;

        /// <summary>
        /// Adds obj to the paths queued for its container, unless it or a folder above it is
        /// already queued; a queued folder replaces the items queued beneath it.
        /// </summary>
        private static IDictionary<string, PathSet> MergeItems(IDictionary<string, PathSet> acc, IStorableObject obj)
        {
            PathSet set;
            if (!acc.TryGetValue(obj.IContainer.Name, out set))
                acc[obj.IContainer.Name] = set = new PathSet();
            // The container root sorts first and covers everything in the container.
            if (set.Count > 0 && (set.Min.RelativePath.Length == 0 || set.Contains(obj) || set.FindAncestor(obj) != null))
                return acc;
            if (obj.RelativePath.Length == 0)
                set.Clear();
            else if (obj.Folder)
                set.ExceptWith(set.PrefixSearch(obj).ToList());
            set.Add(obj);
            return acc;
        }

        private Subject<IStorableObject> _pathSync;
        private Subject<Unit> _immediateSync;
        public readonly IObservable<IList<IStorableObject>> SyncEvents;

        public SynchronizationQueue()
        {
            _pathSync = new Subject<IStorableObject>();
            _immediateSync = new Subject<Unit>();

            // A window closes after FLUSH_DELAY ms with no new path, or as soon as FlushNow fires.
            // A steady stream of paths keeps postponing the flush.
            IObservable<Unit> waitPeriod = Observable.Merge(_pathSync.Select(o => Unit.Default).Throttle(TimeSpan.FromMilliseconds(FLUSH_DELAY)),
                                                            _immediateSync);

            SyncEvents = _pathSync
                .Window(waitPeriod)
                .Synchronize()
                .Select(window => window.Aggregate<IStorableObject, IDictionary<string, PathSet>>(new Dictionary<string, PathSet>(), MergeItems))
                .Switch()
                .Select(batch => batch.SelectMany(pair => pair.Value).ToList());
        }

        public void EnablePeriodicSynchronization(uint minutes)
        {
            DisablePeriodicSynchronization();
            // The interval is clamped to 1–9999 minutes, so 0 becomes 1. Calling this again
            // replaces the previous timer instead of adding a second one.
            _syncInterval = Observable.Interval(TimeSpan.FromMinutes(RegistryOptions.Bound(minutes, 1u, 9999u))).Subscribe(_ => QueueEverything());
        }

        public void DisablePeriodicSynchronization()
        {
            if (_syncInterval != null)
            {
                // disable periodic synchronization
                _syncInterval.Dispose();
                _syncInterval = null;
            }
        }

        public void QueueSynchronization (IStorableObject obj)
        {
            // Synchronized-folder objects whose folder is inactive or unknown are dropped.
            // Objects of other kinds are always queued.
            if (obj.IContainer.Kind == ContainerKind.Synchronization)
            {
                try
                {
                    var container = Model.Instance.PathController.GetSynchronizedDirByName(obj.IContainer.Name);

                    if (!container.IsActive)
                        return;
                }
                catch (RootPathController.SynchronizationDirNotFoundException)
                {
                    return;
                }
            }

            // Paths come from several threads (watcher, extension calls, timers); two OnNext at once
            // can cancel the Throttle's last timer and leave the window open, so they are serialized.
            lock (_pathSync)
                _pathSync.OnNext(obj); // push a request to start the timer
        }

        public void FlushNow()
        {
            _immediateSync.OnNext(Unit.Default);
        }

        private void QueueEverything()
        {
            // SynchronizedDirs is locked while it is enumerated, so the collection cannot change
            // during the walk. Each root folder is queued, not every file in it.
            lock (Model.Instance.PathController.SynchronizedDirs)
                foreach (var container in Model.Instance.PathController.SynchronizedDirs)
                    QueueSynchronization(container.File);

        }

        public void Dispose()
        {
            DisablePeriodicSynchronization();
            // _immediateSync is completed before _pathSync so that the window boundary stream ends
            // first.
            _immediateSync.OnCompleted();
            _pathSync.OnCompleted();
            _pathSync.Dispose();
            _immediateSync.Dispose();
        }

        private IDisposable _syncInterval;
    }
}

/*
 * Tracks pending sync changes as a dependency graph and hands out the ones that are ready to run.
 * Each change has a counter of unfinished prerequisites, set to -1 once GetNextLeaf hands it out,
 * and a set of the changes that wait on it. RemoveWithoutDeps finishes a change and releases the
 * changes waiting on it; MarkAsFailed removes a change and, recursively, everything that depends
 * on it, into the failed set. Three per-category counters of ready items let GetNextLeaf return
 * early without scanning. Every transition is pushed to the hot Changes stream. A caller pushes a
 * change, adds its dependencies, then disposes the handle from PushChange to announce it.
 */
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    sealed class ChangeGraph : IDisposable
    {
        /// <summary>
        /// Failed and RemovedFailed are Done and Removed plus FailureFlag, so masking any of them
        /// with Finished gives a nonzero result.
        /// </summary>
        [Flags]
        public enum ChangeKind
        {
            FailureFlag     = 1 << 7,
            Added           = 1,
            Doing           = 1 << 1,
            Done            = 1 << 2,
            Removed         = 1 << 3,
            Failed          = Done      | FailureFlag,
            RemovedFailed   = Removed   | FailureFlag,
            Finished        = Done      | Removed
        };

        /// <summary>
        /// GetStatus reports Failed for any change no longer in the graph, including ones that
        /// finished normally.
        /// </summary>
        public enum ChangeStatus
        {
            Waiting,
            Running,
            Failed
        }

        /// <summary>
        /// Published and connected in the constructor, so the stream is hot: a subscriber only sees
        /// events raised after it subscribes.
        /// </summary>
        public readonly IObservable<Tuple<ChangeKind, Change>> Changes;

        public IEnumerable<Change> FailedChanges { get { return _failedItems; } }

        public ChangeGraph(IComparer<Change> orderer, IEqualityComparer<Change> comparer)
        {
            _reverseDependencies    = new Dictionary<Change, HashSet<Change>>(comparer);
            _dependencyCounters     = new Dictionary<Change, int>(comparer);
            _processableItems       = new SortedSet<Change>(orderer);
            _failedItems            = new HashSet<Change>(comparer);
            _comparer               = comparer;
            _processableUploads     = 0;
            _processableDownloads   = 0;
            _processableMisc        = 0;

            // The Create callback runs once, when Connect is called, and stores the single
            // observer behind Publish in _broadcaster. Every event in this class goes through that
            // field.
            var observable          = Observable.Create<Tuple<ChangeKind, Change>>(observer =>
            {
                _broadcaster = observer;
                return Disposable.Empty;
            })
            .Publish();

            Changes                 = observable;
            // Connecting here sets _broadcaster before any method can raise an event.
            _observableConnection   = observable.Connect();
        }

        public int Count
        {
            get { return _dependencyCounters.Count; }
        }

        /// <summary>
        /// Dictionary.Add throws if the change is already in the graph. With processable false, the
        /// change stays out of the ready set until FlushUnprocessableItems runs. The Added event is
        /// deferred until the returned handle is disposed.
        /// </summary>
        public IDisposable PushChange(Change c, bool processable = true)
        {
            _reverseDependencies.Add(c, new HashSet<Change>(_comparer));
            _dependencyCounters.Add(c, 0);
            if (processable)
            {
                _processableItems.Add(c);
                // The change starts with no dependencies and counts as ready; its first
                // AddDependency undoes this.
                IncrementProcessableCounter(c, 1);
            }

            return Disposable.Create(() =>
            {
                FinalizePush(c);
            });
        }

        /// <summary>
        /// If AddDependency put c into the failed set during the push, c is still in the graph, so
        /// the recursive failure removes c and its dependents without raising events. Otherwise the
        /// change is announced as Added.
        /// </summary>
        private void FinalizePush(Change c)
        {
            if (_failedItems.Contains(c))
            {
                MarkAsFailedInternal(c, silent: true);
            }
            else
            {
                _broadcaster.OnNext(Tuple.Create(ChangeKind.Added, c));
            }
        }

        /// <summary>
        /// Records that a waits for b. The return value is false only when b has already failed.
        /// </summary>
        public bool AddDependency(Change a, Change b)
        {
            int counter;
            // A change that already left the graph (a failed one stays in the buffer's path index
            // until the next flush) has nothing left to wait for.
            if (!_dependencyCounters.TryGetValue(a, out counter))
                return true;

            // a is only marked here; it leaves the graph when its push handle is disposed. b must
            // be in the graph or in the failed set, because otherwise the lookup of b's dependents
            // below throws.
            if (_failedItems.Contains(b))
            {
                _failedItems.Add(a);
                return false;
            }
            // Only the first dependency moves a out of the ready count. Later dependencies find
            // counter above zero and skip this step.
            if (counter == 0 && _processableItems.Contains(a))
            {
                IncrementProcessableCounter(a, -1);   
            }

            _dependencyCounters[a] = counter + 1;
            _reverseDependencies[b].Add(a);

            return true;
        }

        public bool AddDependencies(Change a, IEnumerable<Change> bs)
        {
            // All stops at the first false, so the dependencies after a failed one are never
            // recorded.
            return bs.All(b => AddDependency(a, b));
        }

        /// <summary>
        /// Checks the category counters first. For example, with only Upload requested and no ready
        /// uploads, it returns null without a scan. Otherwise it walks the ready set in sorted
        /// order, or in reverse order when reversed is true. The first change with no pending
        /// prerequisites and a matching action is marked running (-1), announced as Doing, and
        /// removed from the ready count. The change stays in the ready set until it is removed.
        /// </summary>
        public Change GetNextLeaf(Change.ActionType possibleActions, bool reversed = false)
        {
            if (((possibleActions & (Change.ActionType.Download | Change.ActionType.DownloadInto)) == 0 || _processableDownloads <= 0) &&
                (!possibleActions.HasFlag(Change.ActionType.Upload) || _processableUploads <= 0) &&
                ((possibleActions & Change.ActionType.LightweightChangeMask) == 0 || _processableMisc <= 0))
            {
                // Early exit.
                return null;
            }

            var items = reversed ? _processableItems.Reverse() : _processableItems;

            foreach (var item in items)
            {
                var counter = _dependencyCounters[item];

                if (counter == 0 && (item.Action & possibleActions) != 0)
                {
                    _dependencyCounters[item] = -1;
                    _broadcaster.OnNext(Tuple.Create(ChangeKind.Doing, item));

                    IncrementProcessableCounter(item, -1);

                    return item;
                }
            }
            
            return null;
        }

        public ChangeStatus GetStatus(Change c)
        {
            int counter;
            if (_dependencyCounters.TryGetValue(c, out counter))
            {
                // A counter of -1 means GetNextLeaf has handed the change out; any counter of zero
                // or more means it is still waiting.
                return counter >= 0 ? ChangeStatus.Waiting : ChangeStatus.Running;
            }
            else
            {
                return ChangeStatus.Failed;
            }
        }

        public bool Contains(Change c)
        {
            return _dependencyCounters.ContainsKey(c);
        }

        /// <summary>
        /// Finishes c. Every change waiting on c loses one prerequisite, and a change whose counter
        /// reaches zero is counted as ready in its category.
        /// </summary>
        public void RemoveWithoutDeps(Change c)
        {
            int counter;
            if (!_dependencyCounters.TryGetValue(c, out counter))
            {
                Log.Main.Error("Cannot remove {0} on {1} because it is not in graph !", c.Action, c.Source.RelativePath);
                return;
            }

            var deps = _reverseDependencies[c];

            foreach (var dependency in deps)
            {
                int tmp;
                if (_dependencyCounters.TryGetValue(dependency, out tmp))
                {
                    if ((--tmp) == 0)
                    {
                        IncrementProcessableCounter(dependency, 1);
                    }
                    _dependencyCounters[dependency] = tmp;
                }
            }

            // A change that was running is reported as Done; one removed before it started is
            // reported as Removed.
            var kind = counter == -1 ? ChangeKind.Done : ChangeKind.Removed;

            _dependencyCounters.Remove(c);
            _reverseDependencies.Remove(c);
            // Only a change that was in the ready set with no pending prerequisites was counted as
            // ready, so only that case takes the count back.
            if (_processableItems.Remove(c))
            {
                if (counter == 0)
                    IncrementProcessableCounter(c, -1);
            }

            _broadcaster.OnNext(Tuple.Create(kind, c));
        }

        /// <summary>
        /// Recurses into the dependents before removing c, so they are removed and announced before
        /// c. A change that is no longer in the graph is skipped, so a dependent reached twice is
        /// processed once.
        /// </summary>
        private void MarkAsFailedInternal(Change c, bool silent)
        {
            HashSet<Change> deps = null;

            if (_reverseDependencies.TryGetValue(c, out deps))
            {
                foreach (var dependency in deps)
                {
                    MarkAsFailedInternal(dependency, silent);
                }

                int counter = _dependencyCounters[c];
                var kind    = counter == -1 ? ChangeKind.Failed : ChangeKind.RemovedFailed;
                if (_processableItems.Remove(c))
                {
                    if (counter == 0)
                        IncrementProcessableCounter(c, -1);
                }
                _dependencyCounters.Remove(c);
                _reverseDependencies.Remove(c);
                _failedItems.Add(c);

                if (!silent)
                {
                    _broadcaster.OnNext(Tuple.Create(kind, c));
                }
            }
        }

        public void MarkAsFailed(Change c)
        {
            MarkAsFailedInternal(c, silent: false);
        }

        /// <summary>
        /// Moves every change pushed as unprocessable into the ready set. Only those with a counter
        /// of zero add to the category counts.
        /// </summary>
        public void FlushUnprocessableItems()
        {
            foreach (var kv in _dependencyCounters)
            {
                if (!_processableItems.Contains(kv.Key))
                {
                    _processableItems.Add(kv.Key);
                    if (kv.Value == 0)
                    {
                        IncrementProcessableCounter(kv.Key, 1);
                    }
                }
            }
        }

        /// <summary>
        /// After this, a change that failed earlier is no longer recognised as failed by
        /// AddDependency.
        /// </summary>
        internal void FlushFailedChanges()
        {
            _failedItems.Clear();
        }

        /// <summary>
        /// Download and DownloadInto share a counter; every action other than these and Upload
        /// counts as misc.
        /// </summary>
        void IncrementProcessableCounter(Change c, int howMuch)
        {
            switch (c.Action)
            {
            case Change.ActionType.Upload:
                _processableUploads += howMuch;
                break;
            case Change.ActionType.Download:
            case Change.ActionType.DownloadInto:
                _processableDownloads += howMuch;
                break;
            default:
                _processableMisc += howMuch;
                break;
            }
        }

        /// <summary>
        /// Resets all state without raising events; subscribers keep their subscription.
        /// </summary>
        internal void Clear()
        {
            _dependencyCounters.Clear();
            _reverseDependencies.Clear();
            _processableItems.Clear();
            _failedItems.Clear();
            _processableUploads = 0;
            _processableDownloads = 0;
            _processableMisc = 0;
        }

        public void Dispose()
        {
            // Completes the stream for subscribers before disconnecting the published source.
            _broadcaster.OnCompleted();
            _observableConnection.Dispose();
        }

        /// <summary>
        /// Maps each change to the changes that wait on it.
        /// </summary>
        readonly Dictionary<Change, HashSet<Change>> _reverseDependencies;
        /// <summary>
        /// Maps each change to its count of unfinished prerequisites, or -1 while it runs. Having a
        /// key here is what "in the graph" means.
        /// </summary>
        readonly Dictionary<Change, int>             _dependencyCounters;
        /// <summary>
        /// Holds changes eligible for GetNextLeaf, ordered by the orderer passed to the
        /// constructor.
        /// </summary>
        readonly SortedSet<Change>                   _processableItems;
        readonly HashSet<Change>                     _failedItems;
        readonly IEqualityComparer<Change>           _comparer;

        IObserver<Tuple<ChangeKind, Change>> _broadcaster;
        readonly IDisposable _observableConnection;

        /// <summary>
        /// Number of ready changes per category, used by the early exit in GetNextLeaf.
        /// </summary>
        int  _processableUploads;
        int  _processableDownloads;
        int  _processableMisc;
    }
}

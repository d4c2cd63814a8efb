/*
 * Keeps one file system watcher per active, healthy synchronized directory and merges their change
 * events into the single Changes stream. The constructor starts watchers for the directories
 * already known, then follows the path controller's container events to add, remove or restart
 * watchers as directories change. Each raw event is processed on the default scheduler: the path
 * is resolved into frozen files of synchronization containers, and those matched by neither the
 * directory's user filters nor the system filters are pushed to subscribers. Dispose ends the
 * container subscription, every watcher and the subject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.AI;
using Telmeria.Hubic.Sync.Miscellaneous;
using Tuple = System.Tuple;
using IDisposable = System.IDisposable;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.FileSystem
{
    /// <summary>
    /// File system handler manages a set of up to #AllowedLocalSyncDirs
    /// watchers, linked to configured synchronized dirs.
    /// FS handler doesn't support two sync dir rooted from the same
    /// root (this, is, mysdir/ and my sdir/foo/)
    /// It provides a single observable to handle all changes done
    /// to watched folders.
    /// </summary>
    internal sealed class FSHandler : IDisposable
    {
        private IDisposable _containerChangesSubscription;
        /// <summary>
        /// Maps each watched directory to its watcher and the subscription feeding ProcessChange,
        /// so both can be disposed together; access is guarded by locking the dictionary itself.
        /// </summary>
        private Dictionary<SynchronizedDir, Tuple<IFSWatcher, IDisposable>> _watcherList;
        private Subject<IStorableObject> _subject;
        public FSHandler()
        {
            _subject = new Subject<IStorableObject>();
            _watcherList = new Dictionary<SynchronizedDir, Tuple<IFSWatcher, IDisposable>>();

            // The collection is locked while iterating so it cannot change under the loop.
            lock (Model.Instance.PathController.SynchronizedDirs)
            {
                foreach (var sync in Model.Instance.PathController.SynchronizedDirs)
                {
                    AddWatcher(sync);
                }
            }
            // Only SynchronizedDir containers matter here; other container kinds are ignored.
            _containerChangesSubscription = Model.Instance.PathController.ContainerChanges
                .Where(e => e.Container is SynchronizedDir)
                .Subscribe(e => PathController_SynchronizedDirChanged(e.Container as SynchronizedDir, e.Kind));
        }

        public IObservable<IStorableObject> Changes { get { return _subject; } }

        private void PathController_SynchronizedDirChanged(SynchronizedDir sync, ContainerChangedEvent.EventKind kind)
        {
            switch (kind)
            {
                case ContainerChangedEvent.EventKind.Added:
                    AddWatcher(sync);
                    break;
                case ContainerChangedEvent.EventKind.Removed:
                    RemoveWatcher(sync);
                    break;
                // Restarting makes the watcher follow the new settings; if the directory is now
                // inactive or unhealthy, AddWatcher skips it and it stays unwatched.
                case ContainerChangedEvent.EventKind.Changed:
                    RemoveWatcher(sync);
                    AddWatcher(sync);
                    break;
            }
        }

        private void AddWatcher(SynchronizedDir sync)
        {
            if (!sync.IsActive || !sync.CheckHealth())
                return;
            var watcher = PlatformManager.Instance.MakeFSWatcher(sync.LocalPath);

            // ObserveOn makes ProcessChange run on the default scheduler rather than on the thread
            // that raised the watcher event.
            var subscription = Observable.FromEventPattern<FileSystemChangedEventArgs>(watcher, "Changed")
                .ObserveOn(Scheduler.Default)
                .Subscribe(ProcessChange);
            lock (_watcherList)
            {
                _watcherList.Add(sync, Tuple.Create(watcher, subscription));
            }
        }

        private void RemoveWatcher(SynchronizedDir sync)
        {
            Tuple<IFSWatcher, IDisposable> watcher;
            lock (_watcherList)
            {
                if (!_watcherList.TryGetValue(sync, out watcher))
                    return;
                _watcherList.Remove(sync);
                watcher.Item2.Dispose(); // subscription
                watcher.Item1.Dispose(); // watcher
            }
        }

        private void ProcessChange(EventPattern<FileSystemChangedEventArgs> eventData)
        {
            var cp = eventData.EventArgs;

            try
            {
                var fsinfo = PlatformManager.Instance.FileSystem.Info(cp.FullPath);
                // Falls back to the reported name when no physical path is returned.
                var physicalPath = PlatformManager.Instance.FileSystem.GetPhysicalPath(fsinfo.FullName)
                    ?? fsinfo.FullName;
                // A vanished path has no known type, so null is passed instead of a folder flag.
                var frozenFiles = Model.Instance.PathController.GetFrozenFiles(
                    physicalPath,
                    (fsinfo.Exists ? fsinfo.Folder : null as bool?)
                ).Where(f => f.Container.Kind == ContainerKind.Synchronization);
                foreach (var frozenFile in frozenFiles)
                {
                    var userFilters = Model.Instance.PathController.GetSynchronizedDirByName(
                        frozenFile.IContainer.Name
                        ).UserFilters;
                    var systemFilters = HubicApiProducer.SystemFilters;
                    // A file is published only when it matches neither filter set, so filtered
                    // paths never reach subscribers.
                    if (!userFilters.IsMatch(frozenFile.RelativePath)
                        && !systemFilters.IsMatch(frozenFile.RelativePath))
                    {
                        _subject.OnNext(frozenFile);
                    }
                }
            }
            catch (RootPathController.SynchronizationDirNotFoundException)
            {
                Log.Main.Warn("Cannot find a sync dir for {0}.", cp.FullPath);
            }
            catch (ObjectDisposedException)
            {
                // The handler was disposed while this change was processed on the pool.
            }
        }

        public void Dispose()
        {
            _containerChangesSubscription.Dispose();
            foreach (var watcher in _watcherList.Values)
            {
                watcher.Item2.Dispose();
                watcher.Item1.Dispose();
            }
            _watcherList.Clear();
            _subject.Dispose();
        }
    }
}

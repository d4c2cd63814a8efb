/*
 * Tracks, for each container name, the set of objects flagged as dirty, and tells the platform
 * file system about a path whenever its flag actually changes. Every read or write of the
 * dictionary happens under a lock on the dictionary itself, but notifications are sent after the
 * lock is released. MarkAsDirty and ClearStatus notify only when the set reports a change. IsDirty
 * also treats a folder as dirty when anything stored lies beneath it. Cleanup prunes entries whose
 * paths no longer exist on disk and drops containers whose synchronization directory cannot be
 * found.
 */
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telmeria.Hubic.Sync
{
    public class DirtyObjectManager
    {
        /// <summary>
        /// Keyed by obj.IContainer.Name, so containers with the same name share one set.
        /// </summary>
        private IDictionary<string, PathSet> _dirtyFiles;

        public DirtyObjectManager()
        {
            _dirtyFiles = new Dictionary<string, PathSet>();
        }

        /// <summary>
        /// Creates and stores an empty set on first lookup, so callers must hold the lock; even the
        /// read-only IsDirty adds an entry for an unseen container.
        /// </summary>
        private PathSet GetStoreForContainer(IStorableObject obj)
        {
            PathSet files;
            if (!_dirtyFiles.TryGetValue(obj.IContainer.Name, out files))
            {
                files = new PathSet();
                _dirtyFiles.Add(obj.IContainer.Name, files);
            }
            return files;
        }

        /// <summary>
        /// Resolves the local container by name to build the full local path; if its
        /// synchronization directory is missing, the exception is swallowed and nothing is sent.
        /// </summary>
        private void Notify(IStorableObject obj)
        {
            try
            {
                var localCont = Model.Instance.PathController.GetContainerByName(obj.IContainer.Name);
                PlatformManager.Instance.FileSystem.Notify(PathUtils.Combine(localCont.LocalPath, obj.RelativePath), localCont.LocalPath);
            }
            catch (RootPathController.SynchronizationDirNotFoundException)
            {
                // no sync will receive notification anyway
            }
        }

        public void MarkAsDirty(IStorableObject obj)
        {
            // Objects with a null or empty relative path, meaning the container root, are never
            // stored.
            if (String.IsNullOrEmpty(obj.RelativePath))
            {
                return;
            }

            bool hasChanged = false;
            lock (_dirtyFiles)
            {
                hasChanged = GetStoreForContainer(obj).Add(obj);
            }
            // Adding an object that is already present yields no change, so it triggers no second
            // notification.
            if (hasChanged)
                Notify(obj);
        }

        public void ClearStatus(IStorableObject obj)
        {
            bool hasChanged = false;
            lock (_dirtyFiles)
            {
                hasChanged = GetStoreForContainer(obj).Remove(obj);
            }
            if (hasChanged)
                Notify(obj);
        }

        /// <summary>
        /// Empties every container's set without sending any notification.
        /// </summary>
        public void Clear()
        {
            lock (_dirtyFiles)
            {
                _dirtyFiles.Clear();
            }
        }

        public void Cleanup()
        {
            lock (_dirtyFiles)
            {
                // The keys are copied first so that removing a key in the catch block does not
                // break the enumeration.
                foreach (var key in _dirtyFiles.Keys.ToList())
                {
                    try
                    {
                        string syncPath = Model.Instance.PathController.GetContainerByName(key).LocalPath;
                        // An entry survives if either a file or a directory exists at its path.
                        _dirtyFiles[key].RemoveWhere(obj => !System.IO.File.Exists(PathUtils.Combine(syncPath, obj.RelativePath)) && !Directory.Exists(PathUtils.Combine(syncPath, obj.RelativePath)));
                    }
                    catch (RootPathController.SynchronizationDirNotFoundException)
                    {
                        _dirtyFiles.Remove(key);
                    }
                }
            }
        }

        public bool IsDirty(IStorableObject obj)
        {
            lock (_dirtyFiles)
            {
                var store = GetStoreForContainer(obj);
                if (store.Contains(obj))
                {
                    return true;
                }
                // A folder with an empty path is the container root and is dirty when the
                // container has any entry at all; other folders are dirty when an entry matches
                // them by prefix search.
                if (obj.Folder)
                {
                    if (string.IsNullOrEmpty(obj.RelativePath))
                    {
                        return store.Any();
                    }
                    return store.PrefixSearch(obj).Any();
                }
                return false;
            }
        }
    }
}

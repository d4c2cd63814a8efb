using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telmeria.Hubic.Sync.IPC;

namespace Telmeria.Hubic.Sync.ViewModel
{
    /// <summary>
    /// Answers shell queries about a path's sync, backup and publication state, lists older backup
    /// versions and forwards publish requests to the model.
    /// </summary>
    public class CommonIPC
    {
        private bool _displayStatus;

        public CommonIPC()
        {
            // The overlay setting is cached and kept current by the handler below, so each status
            // query avoids reading the options.
            _displayStatus = GlobalOptions.Instance.DisplayOverlay;
            GlobalOptions.Instance.PropertyChanged += Instance_PropertyChanged;
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DisplayOverlay")
                _displayStatus = GlobalOptions.Instance.DisplayOverlay;
        }

        public struct ItemStatus
        {
            public readonly bool CanBePublished, IsPublished;
            public readonly IPC.BackupStatus BackupStatus;
            public readonly IPC.SyncStatus Status;
            public ItemStatus(IPC.SyncStatus status, IPC.BackupStatus backupStatus, bool isPublished, bool canBePublished)
            {
                Status = status;
                IsPublished = isPublished;
                CanBePublished = canBePublished;
                BackupStatus = backupStatus;
            }
        }

        /// <summary>
        /// A path can belong to several containers; they are visited in ContainerComparer order,
        /// and later containers overwrite values set by earlier ones. Any exception yields Error
        /// sync status and no publish option.
        /// </summary>
        public ItemStatus GetItemStatus(string absolutePath)
        {
            IPC.SyncStatus status = IPC.SyncStatus.Error;
            IPC.BackupStatus backupStatus = IPC.BackupStatus.NoStatus;
            bool isPublished = false, canBePublished = false, unmanaged = false;
            try
            {
                // The order matters because status is overwritten each pass; the container sorted
                // last decides the final sync status.
                foreach (var file in Model.Instance.PathController.GetFrozenFiles(absolutePath).OrderBy(f => f.Container, ContainerComparer.Instance))
                {
                    LocalContainer cont = Model.Instance.PathController.GetContainerByName(file.IContainer.Name);
                    if (cont.Kind == ContainerKind.DesktopBackup)
                    {
                        // An empty relative path means the path is the container root itself.
                        if (String.IsNullOrEmpty(file.RelativePath))
                            backupStatus = IPC.BackupStatus.IsBackupRoot;
                        else if (file.Folder)
                            backupStatus = IPC.BackupStatus.NoStatus;
                        else
                            backupStatus = IPC.BackupStatus.IsBackupContent;
                        status = IPC.SyncStatus.NoStatus;
                    }
                    else if (cont.Kind == ContainerKind.Synchronization)
                    {
                        if (!((SynchronizedDir)cont).IsActive)
                            status = IPC.SyncStatus.NoStatus;
                        else if (Model.Instance.SystemFilters.IsMatch(file.RelativePath))
                            status = IPC.SyncStatus.NoStatus;
                        else if (cont.Kind == ContainerKind.Synchronization && ((SynchronizedDir)cont).UserFilters.IsMatch(file.RelativePath))
                            status = IPC.SyncStatus.NoStatus;
                        else if (Model.Instance.DirtyObjects.IsDirty(file))
                            status = IPC.SyncStatus.Unsynchronized;
                        else
                        {
                            var localFile = cont.GetFile(file.RelativePath);
                            // A file on disk but not in the local index has not been seen yet, so
                            // it is reported as Unsynchronized (pending) and queued, so it does not
                            // stay out of sync.
                            if (localFile == null && !String.IsNullOrEmpty(file.RelativePath))
                            {
                                if (PlatformManager.Instance.FileSystem.Exists(absolutePath))
                                {
                                    status = IPC.SyncStatus.Unsynchronized;
                                    Model.Instance.DirtyObjects.MarkAsDirty(file);
                                    Model.Instance.QueueSynchronization(file);
                                }
                                else
                                    status = IPC.SyncStatus.NoStatus;
                            }
                            else
                                status = IPC.SyncStatus.Synchronized;
                        }

                        if (status != IPC.SyncStatus.NoStatus)
                        {
                            // The container root cannot be published; only items under it can.
                            canBePublished = !String.IsNullOrEmpty(file.RelativePath);
                            isPublished = Model.Instance.Publication.IsPublished(file);
                        }
                    }
                }

                // Error here means no container matched the path, so the item is reported as
                // outside any managed folder.
                if (status == IPC.SyncStatus.Error)
                {
                    status = IPC.SyncStatus.NoStatus;
                    canBePublished = false;
                    backupStatus = IPC.BackupStatus.NoStatus;
                    unmanaged = true;
                }

                if (backupStatus == IPC.BackupStatus.NoStatus)
                {
                    var info = PlatformManager.Instance.FileSystem.Info(absolutePath);
                    var state = Model.Instance.StateManager.CurrentState;
                    // Only existing folders get a pending-changes badge, and only while the state
                    // manager is busy beyond Idle; an idle folder outside any container can be
                    // backed up.
                    if (state > StateManager.State.Idle && info.Exists && info.Folder)
                        backupStatus = IPC.BackupStatus.CannotCreateBackup;
                    else if (unmanaged && state == StateManager.State.Idle && info.Exists && info.Folder)
                        backupStatus = IPC.BackupStatus.CanCreateBackup;
                }
            }
            catch (Exception ex)
            {
                Log.Main.Error("Cannot give status for file {0}: {1}", absolutePath, ex);
                status = IPC.SyncStatus.Error;
                canBePublished = false;
            }

            // With overlays turned off the sync status is hidden, but backup and publication data
            // are still returned.
            return new ItemStatus(_displayStatus ? status : IPC.SyncStatus.NoStatus, backupStatus, isPublished, canBePublished);
        }
        /// <summary>
        /// Sorts by descending Kind value, then ordinal local path, so ties resolve the same way on
        /// every call.
        /// </summary>
        class ContainerComparer : IComparer<FrozenLocalContainer>
        {
            public static readonly ContainerComparer Instance = new ContainerComparer();
            public int Compare(FrozenLocalContainer x, FrozenLocalContainer y)
            {
                var diff = (int)y.Kind - (int)x.Kind;
                if (diff != 0)
                    return diff;
                return StringComparer.Ordinal.Compare(x.LocalPath, y.LocalPath);
            }
        }

        /// <summary>
        /// Holds only the result of the latest GetOlderVersions call; the ids it returned are
        /// _versionIdBase plus the indexes into this list.
        /// </summary>
        IList<Tuple<FrozenFile, FrozenFile>> _lastOlderVersions;
        long _versionIdBase;

        /// <summary>
        /// Returns (id, valid-from) pairs where id is _versionIdBase plus the position in
        /// _lastOlderVersions. Example: two backups with 2 and 1 old versions give ids base,
        /// base + 1, base + 2. On failure an empty array is returned.
        /// </summary>
        public Tuple<long, DateTime>[] GetOlderVersions(string absolutePath)
        {
            try
            {
                // Replaced at the start, and numbered past every id given before, so ids from an
                // earlier call never point into this listing.
                _versionIdBase += _lastOlderVersions == null ? 0 : _lastOlderVersions.Count;
                _lastOlderVersions = new List<Tuple<FrozenFile, FrozenFile>>();
                var res = new List<Tuple<long, DateTime>>();

                foreach (var file in Model.Instance.PathController.GetFrozenFiles(absolutePath).Where(f => f.Container.Kind == ContainerKind.DesktopBackup))
                {
                    foreach (var v in ((BackupDir)Model.Instance.PathController.GetContainerByName(file.Container.Name)).GetOldVersions(file.RelativePath))
                    {
                        res.Add(Tuple.Create(_versionIdBase + res.Count, v.ValidFrom));
                        _lastOlderVersions.Add(Tuple.Create(file, v.Freeze()));
                    }
                }
                return res.ToArray();
            }
            catch (Exception ex)
            {
                Log.Main.Error("Failed to give older versions for {0}: {1}", absolutePath, ex);
            }
            return new Tuple<long, DateTime>[0];
        }

        /// <summary>
        /// The id must come from the latest GetOlderVersions call; ids of earlier calls are no
        /// longer valid. Returns null for unknown ids.
        /// </summary>
        public Tuple<FrozenFile, FrozenFile> GetOlderVersionDescriptor(long id)
        {
            if (_lastOlderVersions != null && id >= _versionIdBase && id - _versionIdBase < _lastOlderVersions.Count)
                return _lastOlderVersions[(int)(id - _versionIdBase)];
            
            Log.Main.Error("Got an invalid file ID {0}.", id);
            return null;
        }

        /// <summary>
        /// Queues the backup root that contains the path and starts synchronization at once; paths
        /// outside any backup are ignored.
        /// </summary>
        public void IncrementBackup(string absolutePath)
        {
            var b = Model.Instance.PathController.GetContainerByPath<BackupDir>(absolutePath);
            if (b != null)
            {
                Model.Instance.QueueSynchronization(b.File);
                Model.Instance.TriggerSynchronization();
            }   
        }

        public void Publish(string absolutePath)
        {
            // Publication is null while logged out.
            Model.Instance.Publication?.WebPublish(absolutePath);
        }

        public void Unpublish(string absolutePath)
        {
            Model.Instance.Publication?.Unpublish(absolutePath);
        }

        public string GetPublishUrl(string absolutePath)
        {
            return Model.Instance.Publication?.GetPublishUrl(absolutePath);
        }
    }
}

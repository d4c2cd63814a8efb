/*
 * Keeps an in-memory registry of local containers, both sync folders and desktop backups, keyed by
 * container name. The registry is built from the remote account's container list together with the
 * local database, and it answers lookups by name, id and path. Changes go out on ContainerChanges,
 * a shared hot stream whose observer is captured when the first subscriber connects. The
 * constructor itself subscribes to drop removed entries, to push batched option changes of owned
 * backups to remote metadata, and to run version indexation on a background scheduler.
 * InitializeSynchronizedDirs fills the registry; ResyncContainers later reconciles it with the
 * remote list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Reactive = System.Reactive.Linq;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using System.Collections.Concurrent;
using PetaPoco;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;

namespace Telmeria.Hubic.Sync
{
    public class RootPathController
    {
        /// <summary>
        /// Holds the subscriptions made in the constructor; in the shown code they are released
        /// only by the finalizer.
        /// </summary>
        private CompositeDisposable _disposables;

        /// <summary>
        /// Keyed by LocalContainer.Name. It is read and written both from callers and from the
        /// buffered timer callback and the background indexation queue.
        /// </summary>
        private ConcurrentDictionary<string, LocalContainer> _containers { get; set; }

        /// <summary>
        /// Shared through Publish().RefCount(), so the Create lambda that fills
        /// _containerChangesSource runs only when the first subscriber connects. The constructor
        /// subscribes at once, so the field is set by the time construction ends.
        /// </summary>
        public readonly IObservable<ContainerChangedEvent> ContainerChanges;
        private IObserver<ContainerChangedEvent> _containerChangesSource;

        /// <summary>
        /// No subscription is made here, so _coreMessagesSource stays null until some caller
        /// subscribes to CoreMessages. That subscription must exist before CreateBackup or the
        /// backup-metadata error path publishes a message.
        /// </summary>
        public readonly IObservable<CoreMessage> CoreMessages;
        private IObserver<CoreMessage> _coreMessagesSource;

        private readonly IObservable<BackupDir> _backupIndexationQueueObservable;
        private IObserver<BackupDir> _backupIndexationQueueObserver;

        /// <summary>
        /// Backups whose remote metadata carries a non-empty Hubic-Deleting value.
        /// AddRemoteContainer appends them here instead of registering them. This is a plain List,
        /// not a concurrent collection.
        /// </summary>
        internal readonly IList<BackupDir> BackupDeletionQueue = new List<BackupDir>();

        /// <summary>
        /// Evaluated lazily over the dictionary's current values each time it is enumerated.
        /// </summary>
        public IEnumerable<SynchronizedDir> SynchronizedDirs
        {
            get
            {
                return _containers.Values.Where(c => c is SynchronizedDir).Cast<SynchronizedDir>();
            }
        }

        public IEnumerable<BackupDir> BackupDirs
        {
            get
            {
                return _containers.Values.Where(c => c is BackupDir).Cast<BackupDir>();
            }
        }

        public bool HasMultipleContainers { get; private set; }

        /// <summary>
        /// Added and Changed events for a name that is not registered are dropped. Removed always
        /// passes, because callers remove the entry before raising it. Only the key is checked, so
        /// an event for another instance with a registered name still goes out.
        /// </summary>
        internal virtual void RaiseContainerChangedEvent(LocalContainer sync, ContainerChangedEvent.EventKind kind, string field = null)
        {
            if (kind != ContainerChangedEvent.EventKind.Removed && !_containers.ContainsKey(sync.Name)) { return; }
            _containerChangesSource.OnNext(new ContainerChangedEvent(sync, kind, field));
        }

        public RootPathController()
        {
            _containers = new ConcurrentDictionary<string, LocalContainer>();

            _disposables = new CompositeDisposable();

            // Runs once per connection of the shared stream. If every subscriber were disposed and
            // a new one connected, this would store the new observer in place of the old one.
            ContainerChanges = Observable.Create((IObserver<ContainerChangedEvent> obs) => {
                _containerChangesSource = obs;
                return Disposable.Empty;
            }).Publish().RefCount();

            CoreMessages = Observable.Create((IObserver<CoreMessage> obs) => {
                _coreMessagesSource = obs;
                return Disposable.Empty;
            }).Publish().RefCount();

            // Removes by name on any Removed event, including ones raised by callers that have not
            // removed the entry themselves. When the entry is already gone, TryRemove simply
            // returns false.
            _disposables.Add(ContainerChanges.Where(e => e.Kind == ContainerChangedEvent.EventKind.Removed).Subscribe(e => {
                LocalContainer removedCont = null;
                _containers.TryRemove(e.Container.Name, out removedCont);
            }));

            _backupIndexationQueueObservable = Observable.Create((IObserver<BackupDir> obs) => {
                _backupIndexationQueueObserver = obs;
                return Disposable.Empty;
            }).Publish().RefCount();

            // ObserveOn serializes delivery, so backups are indexed one at a time, in queue order,
            // on a pool thread rather than on the caller's thread.
            _disposables.Add(_backupIndexationQueueObservable.ObserveOn(Scheduler.Default).Subscribe(IndexBackupVersions));

            // Kind is checked before the casts, so only desktop-backup containers reach them.
            // Buffer emits a list every 3 seconds, and that list may be empty. Example: Frequency,
            // Frequency and VersionsKept changes on one backup inside a window become one
            // UpdateBackupMetadata call with three events.
            _disposables.Add(ContainerChanges.Where(e => e.Kind == ContainerChangedEvent.EventKind.Changed && e.Container.Kind == ContainerKind.DesktopBackup && ((BackupDir)e.Container).Owned)
                .Buffer(TimeSpan.FromSeconds(3)).Subscribe(eList =>
                {
                    // Groups per backup using BackupDir's default equality, so each backup gets a
                    // single remote metadata update per window.
                    foreach (IGrouping<BackupDir, ContainerChangedEvent> group in eList.GroupBy(e => ((BackupDir)e.Container)).ToList())
                    {
                        // Each group's failure is caught here, so one failing backup neither stops
                        // the others in the window nor ends the Buffer subscription.
                        try
                        {
                            UpdateBackupMetadata(group.Key, group);

                        }
                        catch (StorageError storageError)
                        {
                            // ContainerMissing means the remote container no longer exists. It is logged
                            // as a warning with its own user message instead of the generic
                            // apply-option error.
                            if (storageError.Kind == StorageError.ErrorKind.ContainerMissing)
                            {
                                Telmeria.Utility.Log.Main.Warn("Cannot update meta for {0}: {1}", group.Key.Name, storageError);
                                _coreMessagesSource.OnNext(CoreMessage.Error(string.Format(Translations.BACKUP_MISSING_CONTAINER, group.Key.DisplayName), CoreMessage.WellKnownMessages.Unknown, group.Key.File));
                            }
                            else
                            {
                                Telmeria.Utility.Log.Main.Error("Cannot update meta for {0}: {1}", group.Key.Name, storageError);
                                _coreMessagesSource.OnNext(CoreMessage.Error(string.Format(Translations.BACKUP_APPLY_OPTION_ERROR, group.Key.DisplayName, storageError.Message), CoreMessage.WellKnownMessages.Unknown, group.Key.File));
                            }
                        }
                        catch (Exception e)
                        {
                            // Any non-storage failure is reported with the same generic
                            // apply-option message, carrying the exception text.
                            Telmeria.Utility.Log.Main.Error("Cannot update meta for {0}: {1}", group.Key.Name, e);
                            _coreMessagesSource.OnNext(CoreMessage.Error(string.Format(Translations.BACKUP_APPLY_OPTION_ERROR, group.Key.DisplayName, e.Message), CoreMessage.WellKnownMessages.Unknown, group.Key.File));
                        }
                    }
            }));
        }

        ~RootPathController()
        {
            // The indexation queue and the change stream are completed before the subscriptions
            // are disposed, so subscribers get OnCompleted first. Not at process exit, where the
            // scheduler can no longer start the threads this needs.
            if (Environment.HasShutdownStarted)
                return;
            _backupIndexationQueueObserver.OnCompleted();
            _containerChangesSource.OnCompleted();
            _disposables.Dispose();
        }

        /// <summary>
        /// Every remote container goes through AddRemoteContainer, which raises Added for each one
        /// registered. The "default" check runs only after all of them are added, so when it
        /// throws, the registry keeps what was added.
        /// </summary>
        internal void InitializeSynchronizedDirs(CancellationToken token)
        {
            foreach (IContainer container in Model.Instance.CurrentAccount.Containers(token, true))
            {
                AddRemoteContainer(container, token);
            }

            if (!_containers.ContainsKey("default"))
                throw new InvalidOperationException(string.Format("no container named {0} found on remote account.", "default"));
        }

        /// <summary>
        /// Works in three passes. First it removes registered names that are absent remotely and
        /// raises Removed for each. Then it adds remote names not yet registered. Finally it marks
        /// owned backups whose local folder no longer exists as unowned. A backup still marked as
        /// deleting is never registered, so each resync passes it through AddRemoteContainer again.
        /// </summary>
        internal void ResyncContainers(CancellationToken token)
        {
            var remoteCont = Model.Instance.CurrentAccount.Containers(token, false).ToDictionary(c => c.Name);
            // Materialized so the set of names to remove is fixed before the dictionary is changed
            // inside the loop.
            foreach (string contName in _containers.Keys.Except(remoteCont.Keys).ToList())
            {
                Telmeria.Utility.Log.Main.Debug("Remove non existing container: {0}", contName);
                LocalContainer removedCont = null;
                // Raises Removed only when this call actually took the entry out.
                if (_containers.TryRemove(contName, out removedCont))
                    RaiseContainerChangedEvent(removedCont, ContainerChangedEvent.EventKind.Removed);
            }

            foreach (string contName in remoteCont.Keys.Except(_containers.Keys))
            {
                Telmeria.Utility.Log.Main.Debug("Add new container: {0}", contName);
                AddRemoteContainer(remoteCont[contName], token);
            }

            var vfs = PlatformManager.Instance.FileSystem;
            // Only the in-memory Owned flag changes here; no Save is called in this method.
            foreach (var cont in _containers.Values.OfType<BackupDir>().Where(b => b.Owned && !vfs.Exists(b.LocalPath)))
            {
                cont.Owned = false;
            }
        }

        /// <summary>
        /// Registers or overwrites the entry under the container's name and raises Added.
        /// Containers of any other kind are ignored.
        /// </summary>
        private void AddRemoteContainer(IContainer cont, CancellationToken token)
        {
            switch (cont.Kind)
            {
                case ContainerKind.Synchronization:
                    // The local database row wins when one exists. Otherwise a new SynchronizedDir
                    // is built from remote metadata and saved before it is registered.
                    SynchronizedDir synDir = Model.Instance.DBHandler.SelectOne<SynchronizedDir>(Sql.Builder.Where("Name = @0", cont.Name)) ?? this.SyncFromRemoteContainer(cont, token);
                    Telmeria.Utility.Log.Main.Debug("Add synchronization dir {0} => {1} ({2})", synDir.Name, synDir.LocalPath, synDir.IsActive ? "enabled" : "disabled");
                    _containers[synDir.Name] = synDir;
                    RaiseContainerChangedEvent(synDir, ContainerChangedEvent.EventKind.Added);
                    break;
                case ContainerKind.DesktopBackup:
                    try {
                    // BackupFromRemoteContainer throws BackupDeletingException after building the
                    // backup. In that case nothing is registered, no Added event is raised, and
                    // the backup is queued for deletion instead.
                    BackupDir backup = BackupFromRemoteContainer(cont, Model.Instance.DBHandler.SelectOne<BackupDir>(Sql.Builder.Where("Name = @0", cont.Name)), token);
                    Telmeria.Utility.Log.Main.Debug("Add backup directory {0} => {1} ({2})", backup.Name, backup.LocalPath, backup.Owned ? "owned" : "unowned");
                    _containers[backup.Name] = backup;
                    RaiseContainerChangedEvent(backup, ContainerChangedEvent.EventKind.Added);
                    }
                    catch (BackupDeletingException e) {
                     BackupDeletionQueue.Add(e.Backup);
                    }
                    break;
            }
        }

        /// <summary>
        /// Throws NestedSyncException when a registered sync folder would be moved into another
        /// sync folder, or around one.
        /// </summary>
        internal void CheckNestedSync(LocalContainer cont, string path)
        {
            // Returns without checking unless cont is the very instance registered under its name.
            LocalContainer registered;
            if (!_containers.TryGetValue(cont.Name, out registered) || registered != cont)
                return;
            // Case sensitivity is decided by whether the platform path comparer treats "a" and "A"
            // as equal.
            var comparison = PlatformManager.Instance.FileSystem.PathComparer.Equals("a", "A") ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (SynchronizedDir other in SynchronizedDirs.Where(d => d != cont && !string.IsNullOrEmpty(d.LocalPath)))
            {
                // Checks the prefix both ways. Example: other at /u/Sync/ and path /u/Sync/Sub/
                // means path starts with other and the method throws. A path of /u/ also throws,
                // because other starts with path. Only sync folders are compared; backups are not.
                if (path.StartsWith(other.LocalPath, comparison) || other.LocalPath.StartsWith(path, comparison))
                    throw new NestedSyncException(path);
            }
        }

        [Serializable]
        public class NestedSyncException : Exception
        {
            public NestedSyncException(string path) : base(path) { }
        }

        [Serializable]
        public class SynchronizationDirNotFoundException : Exception
        {
            public SynchronizationDirNotFoundException(string name) : base(name) { }
        }

        [Serializable]
        public class HubicFileNotFoundException : Exception
        {
            public HubicFileNotFoundException(string absPath) : base(absPath) { }
            public HubicFileNotFoundException(long id) : base("No file with id " + id) { }
            
        }
        
        public enum ChangeKind
        {
            Added,
            Removed,
            Changed,
        }

        /// <summary>
        /// Empties the registry without raising any Removed events.
        /// </summary>
        public void Clear()
        {
            _containers.Clear();
        }

        /// <summary>
        /// The remote container and its metadata are created first. If CreateContainer throws,
        /// nothing is saved, registered or announced.
        /// </summary>
        public BackupDir CreateBackup(string name, string absolutePath, BackupFrequency frequency, int versionsKept, BackupDeletedFilesHandling deleteHandling, CancellationToken token)
        {
            IAccount acc = Model.Instance.CurrentAccount;
            // The remote container name is the given name with the HubiC-DeskBackup_ prefix. The
            // backup starts unowned and becomes owned only after the remote creation succeeds.
            BackupDir backup = new BackupDir("HubiC-DeskBackup_" + name, absolutePath, false, null);
            // StartDate is written in the round-trip "o" format in UTC, the same format
            // BackupFromRemoteContainer parses for LastBackupDate.
            acc.CreateContainer(backup, token, new Dictionary<string, string>()
            {
                { "Hubic-DeskBackup-DeviceID", GlobalOptions.Instance.OrganizationUuid },
                { "Hubic-DeskBackup-Path", backup.LocalPath },
                { "Hubic-DeskBackup-Frequency", frequency.ToString() },
                { "Hubic-DeskBackup-DeleteHandling", deleteHandling.ToString() },
                { "Hubic-DeskBackup-StartDate", DateTime.UtcNow.ToString("o") },
                { "Hubic-DeskBackup-VersionsKept", versionsKept.ToString() },
            });
            backup.Frequency = frequency;
            backup.VersionsKept = versionsKept;
            backup.DeletedFileHandling = deleteHandling;
            backup.Owned = true;
            // Persisted before registration, so the Added event and the info message describe a
            // stored backup.
            backup.Save();

            _containers[backup.Name] = backup;
            RaiseContainerChangedEvent(backup, ContainerChangedEvent.EventKind.Added);
            _coreMessagesSource.OnNext(CoreMessage.Info(string.Format(Translations.BACKUP_CREATED, backup.DisplayName), CoreMessage.WellKnownMessages.BackupCreated, backup.File));
            return backup;
        }

        /// <summary>
        /// Called by the constructor's buffered subscription with one group of Changed events. Each
        /// event's Field is mapped to a metadata key, and the value is read from the backup's
        /// current state rather than from the event.
        /// </summary>
        public void UpdateBackupMetadata(BackupDir backup, IEnumerable<ContainerChangedEvent> changes)
        {
            bool reIndex = false;

            var metasToUpdate = changes
                .Select(c =>
                    {
                        switch (c.Field)
                        {
                            case "LocalPath":
                                return Tuple.Create("Hubic-DeskBackup-Path", backup.LocalPath);
                            case "Frequency":
                                return Tuple.Create("Hubic-DeskBackup-Frequency", backup.Frequency.ToString());
                            case "DeletedFileHandling":
                                return Tuple.Create("Hubic-DeskBackup-DeleteHandling", backup.DeletedFileHandling.ToString());
                            case "VersionsKept":
                                reIndex = true;
                                return Tuple.Create("Hubic-DeskBackup-VersionsKept", backup.VersionsKept.ToString());
                            default:
                                return null;
                        }
                    })
                .Where(t => t != null)
                .GroupBy(t => t.Item1)
                .ToDictionary(g => g.Key, g => g.Last().Item2);

            // GroupBy and Last keep one value per key. Example: events LocalPath, Frequency,
            // Frequency and Owned give two keys; Owned maps to null and is dropped.
            Telmeria.Utility.Log.Main.Debug("Going to update {0} metadata values on container {1}", metasToUpdate.Count, backup.Name);
            // Events such as InProgress or Owned map to no metadata: nothing to send.
            if (metasToUpdate.Count == 0)
                return;

            // Sent with CancellationToken.None, so a metadata update that has started cannot be
            // cancelled from here.
            Model.Instance.CurrentAccount.AddContainerMetadata(backup, CancellationToken.None, metasToUpdate);

            // A change to VersionsKept queues a rebuild of the version index, and the cleanup run
            // after that rebuild.
            if (reIndex)
            {
                QueueBackupVersionIndexation(backup);
            }
        }

        /// <summary>
        /// Acts only on the in-memory registry. Neither the remote container nor the database row
        /// is touched here.
        /// </summary>
        internal void DeleteBackup(BackupDir backup)
        {
            LocalContainer removedBackup = null;
            if (!_containers.TryRemove(backup.Name, out removedBackup))
            {
                return;
            }
            // Raised with the instance that was passed in, not the one taken from the dictionary.
            RaiseContainerChangedEvent(backup, ContainerChangedEvent.EventKind.Removed);
        }

        /// <summary>
        /// Claims a backup for this device. The remote device ID, path and start date are written
        /// first, then the local record is saved and indexation is queued. The registry is not
        /// changed here.
        /// </summary>
        public void AttachBackupToCurrentComputer(BackupDir cont, string localPath, CancellationToken token)
        {
            IAccount acc = Model.Instance.CurrentAccount;
            acc.AddContainerMetadata(cont, token, new Dictionary<string, string>()
                {
                    { "Hubic-DeskBackup-DeviceID", GlobalOptions.Instance.OrganizationUuid },
                    { "Hubic-DeskBackup-Path",     localPath },
                    { "Hubic-DeskBackup-StartDate",DateTime.UtcNow.ToString("o")},
                });
            cont.LocalPath = localPath;
            cont.Owned = true;
            cont.Save();

            QueueBackupVersionIndexation(cont);
        }

        /// <summary>
        /// Only used for names with no database row. An absent local-path metadata value gives an
        /// empty path after environment-variable matching, and the record is saved at once.
        /// </summary>
        private SynchronizedDir SyncFromRemoteContainer(IContainer cont, CancellationToken token)
        {
            var metadata = Model.Instance.CurrentAccount.Metadata(cont, token, true);
            var localPath = PathUtils.MatchEnvironmentVars(metadata.GetDefault("hubic-syncfolder-localpath", ""));
            SynchronizedDir c = new SynchronizedDir(cont.Name, localPath, false);
            c.Save();

            return c;
        }

        /// <summary>
        /// Carries the already-built BackupDir so AddRemoteContainer can put it on
        /// BackupDeletionQueue.
        /// </summary>
        private class BackupDeletingException : Exception
        {
            public readonly BackupDir Backup;
            public BackupDeletingException(BackupDir backup) : base("Deletion in progress.")
            {
                this.Backup = backup;
            }
        }

        /// <summary>
        /// Ownership requires the device ID to equal this organization's UUID. When a path is
        /// present, that path must also be an existing folder. An unparsable last-backup date also
        /// removes ownership. With a matching device ID and no path metadata, the backup stays
        /// owned with a null path.
        /// </summary>
        private BackupDir BackupFromRemoteContainer(IContainer cont, BackupDir backup, CancellationToken token)
        {
            var metadata = Model.Instance.CurrentAccount.Metadata(cont, token, true);
            string path = null;
            string guid = null;
            string lastBackup = null;
            string deleting;

            DateTime? lastBackupDate = null;
            BackupFrequency frequency = BackupFrequency.Never;
            BackupDeletedFilesHandling deletedFileHandling = BackupDeletedFilesHandling.Keep;
            int versionsKept;

            bool owned = false;

            if (metadata.TryGetValue("Hubic-DeskBackup-DeviceID", out guid) && guid == GlobalOptions.Instance.OrganizationUuid)
            {
                owned = true;
            }
            if (owned && metadata.TryGetValue("Hubic-DeskBackup-Path", out path))
            {
                var localPathInfo = PlatformManager.Instance.FileSystem.Info(path);
                owned = localPathInfo.Exists && localPathInfo.Folder;
            }
            if (metadata.TryGetValue("Hubic-DeskBackup-LastBackupDate", out lastBackup))
            {
                DateTime dt;
                // Parsed as round-trip "o" and treated and returned as UTC; any other layout falls
                // to the else branch.
                if (DateTime.TryParseExact(lastBackup, "o", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dt))
                {
                    lastBackupDate = dt;
                }
                else
                {
                    Telmeria.Utility.Log.Main.Error("Got an invalid {0} meta ({1}), ignore the backup {2}.", "Hubic-DeskBackup-LastBackupDate", lastBackup, cont.Name);
                    owned = false;
                }
            }

            // IsDefined is needed because Enum.TryParse accepts any numeric string, such as "42",
            // even when no member has that value.
            if (!Enum.TryParse(metadata.GetDefault("Hubic-DeskBackup-Frequency", string.Empty), out frequency) || !Enum.IsDefined(typeof(BackupFrequency), frequency))
            {
                Telmeria.Utility.Log.Main.Error("Didn't found valid backup frequency for {0}. Assume never.", cont.Name);
                frequency = BackupFrequency.Never;
            }

            if (!Enum.TryParse(metadata.GetDefault("Hubic-DeskBackup-DeleteHandling", string.Empty), out deletedFileHandling) || !Enum.IsDefined(typeof(BackupDeletedFilesHandling), deletedFileHandling))
            {
                Telmeria.Utility.Log.Main.Error("Didn't found valid deleted file handling for {0}. Assume keep.", cont.Name);
                deletedFileHandling = BackupDeletedFilesHandling.Keep;
            }

            // Any missing or non-integer value becomes -1, which the log text describes as keeping
            // versions forever.
            if (!int.TryParse(metadata.GetDefault("Hubic-DeskBackup-VersionsKept", string.Empty), out versionsKept))
            {
                Telmeria.Utility.Log.Main.Error("Didn't found valid versions to keep for {0}. Assume forever.", cont.Name);
                versionsKept = -1;
            }


            // Only a newly created, owned backup is saved and queued for indexation here. An
            // existing row gets the values below in memory only, with no Save.
            if (backup == null)
            {
                backup = new BackupDir(cont.Name, path, owned, lastBackupDate);
                if (owned)
                {
                    backup.Save();
                    QueueBackupVersionIndexation(backup);
                }
            }
            else if (!owned)
            {
                // An existing database row is deleted when the backup is no longer owned, yet the
                // in-memory object is still returned and registered.
                Model.Instance.DBHandler.Delete(backup, true);
            }

            backup.Owned = owned;
            backup.LastBackup = lastBackupDate;
            backup.Frequency = frequency;
            backup.DeletedFileHandling = deletedFileHandling;
            backup.VersionsKept = versionsKept;

            // This check runs after the save and the indexation queueing above. A new owned backup
            // that is being deleted is therefore stored and queued before the exception is thrown.
            if(metadata.TryGetValue("Hubic-Deleting", out deleting) && !string.IsNullOrEmpty(deleting))
            {
                throw new BackupDeletingException(backup);
            }

            return backup;
        }

        /// <summary>
        /// Returns at once; the work runs later on the queue's background subscription.
        /// </summary>
        public void QueueBackupVersionIndexation(BackupDir backup)
        {
            _backupIndexationQueueObserver.OnNext(backup);
        }

        private void IndexBackupVersions(BackupDir backup)
        {
            IAccount acc = Model.Instance.CurrentAccount;
            // Nothing is done while no account is logged in.
            if (acc == null) { return; }
            try
            {
                Telmeria.Utility.Log.Main.Info("Start to index the backup {0}...", backup.Name);

                // The old index is deleted and rebuilt inside one transaction. If listing or
                // saving throws, the transaction is not completed and the previous rows remain.
                // The listing is read before the transaction, which holds the database lock.
                var versionLists = acc.ListVersions(backup, CancellationToken.None).Select(l => new KeyValuePair<string, List<VersionDescriptor>>(l.Key, l.Value.ToList())).ToList();
                using (Transaction transaction = Model.Instance.DBHandler.BeginTransaction())
                {
                    Model.Instance.DBHandler.Delete<BackupVersionedFile>(Sql.Builder.Where("BackupId=@0", backup.Id));

                    foreach (var metaVersionsList in versionLists)
                    {
                        foreach (var version in metaVersionsList.Value)
                        {
                            // One row per version, keyed by the object name returned by
                            // ListVersions.
                            new BackupVersionedFile(backup, metaVersionsList.Key, version).Save();
                        }
                    }

                    transaction.Complete();
                }
                Telmeria.Utility.Log.Main.Info("Done indexing {0}.", backup.Name);

                Telmeria.Utility.Log.Main.Info("Start to clean up {0}...", backup.Name);
                // Cleanup runs only after the new index has been committed.
                acc.CleanupContainer(backup, false, CancellationToken.None);
                Telmeria.Utility.Log.Main.Info("Done cleaning up {0}.", backup.Name);
            }
            catch (Exception e)
            {
                // Failures in listing, indexing or cleanup are all caught, so no exception reaches
                // the queue subscription and ends it.
                Telmeria.Utility.Log.Main.Error("Failed to clean up {0}: {1}", backup.Name, e);
            }
        }

        /// <summary>
        /// Get a container by its name.
        /// </summary>
        public LocalContainer GetContainerByName(string name = "default")
        {
            // Missing names throw SynchronizationDirNotFoundException rather than returning null.
            LocalContainer cont = null;
            if (_containers.TryGetValue(name, out cont))
                return cont;

            throw new SynchronizationDirNotFoundException("Cannot find container named " + name);
        }

        /// <summary>
        /// Get a synchronization dir by its name.
        /// </summary>
        public SynchronizedDir GetSynchronizedDirByName(string name = "default")
        {
            // Throws the same exception type whether the name is missing, via GetContainerByName,
            // or belongs to a non-sync container.
            SynchronizedDir cont = GetContainerByName(name) as SynchronizedDir;
            if (cont != null)
                return cont;

            throw new SynchronizationDirNotFoundException("Cannot find synchronization container named " + name);
        }

        /// <summary>
        /// Get a container by its ID.
        /// </summary>
        public T GetContainerById<T>(long id) where T : LocalContainer
        {
            try
            {
                // First throws InvalidOperationException when nothing matches, and that is
                // converted below. The cast is valid because of the "as T" test.
                return (T)_containers.Values.First(s => s.Id == id && s as T != null);
            }
            catch (InvalidOperationException)
            {
                throw new SynchronizationDirNotFoundException("Cannot find container with id " + id);
            }
        }


        /// <summary>
        /// Get the container located exactly at the supplied absolute path.
        /// </summary>
        public T GetContainerByPath<T>(string absPath) where T : LocalContainer
        {
            // A match needs exact ordinal equality with LocalPath, so a container's LocalPath must
            // carry the trailing '/' added here. The first match in dictionary order is returned.
            string dirAbsPath = PathUtils.NormalizedPath(absPath) + '/';
            if (string.IsNullOrEmpty(absPath))
                throw new ArgumentException("cannot be empty", "absPath");

            foreach (var cont in _containers.Values)
            {
                if (cont.LocalPath == dirAbsPath && cont as T != null)
                    return (T)cont;
            }

            throw new SynchronizationDirNotFoundException("Item '" + absPath + "' is not synchronized");
        }

        /// <summary>
        /// Get all the containers at the supplied absolute path.
        /// </summary>
        public IEnumerable<LocalContainer> GetContainersAtPath(string absPath)
        {
            // A container matches when the normalized path plus '/' starts with its LocalPath,
            // that is, when the path is its root or lies inside it. Example: container /a/b/ and
            // query /a/b/c.txt gives /a/b/c.txt/, which matches. Blank paths are excluded, because
            // an empty prefix would match everything.
            string dirAbsPath = PathUtils.NormalizedPath(absPath) + '/';
            return this._containers.Values.Where(c => !string.IsNullOrWhiteSpace(c.LocalPath) && (dirAbsPath.StartsWith(c.LocalPath) || c.LocalPath == dirAbsPath));
        }

        private IEnumerable<Tuple<LocalContainer, string>> SplitPath(string absPath)
        {
            absPath = PathUtils.NormalizedPath(absPath);
            foreach (LocalContainer cont in this.GetContainersAtPath(absPath))
            {
                // Example: container /a/b/ and path /a/b/c/d.txt gives c/d.txt. For the root
                // itself, /a/b is shorter than /a/b/, so the result is empty.
                string relativePath = cont.LocalPath.Length >= absPath.Length ? string.Empty : absPath.Substring(cont.LocalPath.Length);
                yield return Tuple.Create(cont, relativePath);
            }
        }

        /// <summary>
        /// Get a file by its ID.
        /// </summary>
        public BackupVersionedFile GetVersionFileById(long id)
        {
            BackupVersionedFile f;
            // Reads the database directly; no registry lookup is involved.
            f = Model.Instance.DBHandler.SelectOne<BackupVersionedFile>(Sql.Builder.Where("Id=@0", id));
            if (f == null)
                throw new HubicFileNotFoundException(id);

            return f;
        }

        public File GetFile(IStorableObject obj, bool create = false, bool allowQuery = true)
        {
            // Throws if the object's container is not registered under its name.
            var c = GetContainerByName(obj.IContainer.Name);
            // With allowQuery false, the existing file is not looked up, and the call either
            // creates the file or throws.
            var f = allowQuery ? c.GetFile(obj.RelativePath) : null;
            if (f != null)
            {
                return f;
            }

            if (create)
            {
                // Created with DateTime.MinValue as its date, together with the size, hash and
                // folder flag taken from the storable object.
                return c.CreateFile(obj.RelativePath, DateTime.MinValue, obj.Size, obj.Hash, obj.Folder);
            }

            throw new HubicFileNotFoundException(obj.GetFullPath());
        }

        public IEnumerable<File> GetFiles(string absPath)
        {
            // Yields one result per container that contains the path, computed lazily.
            return SplitPath(absPath).Select(p => p.Item1.GetFile(p.Item2));
        }

        public IEnumerable<FrozenFile> GetFrozenFiles(string absPath, bool? isDirectory = null)
        {
            bool actualIsDirectory;
            // A caller-supplied flag skips the filesystem query. Otherwise a path that does not
            // exist is treated as a file.
            if (isDirectory.HasValue)
            {
                actualIsDirectory = isDirectory.Value;
            }
            else
            {
                var info = PlatformManager.Instance.FileSystem.Info(absPath);
                actualIsDirectory = info.Exists && info.Folder;
            }

            var mimeType = actualIsDirectory ? "application/directory" : "application/octet-stream";
            
            // Produces one frozen entry per container that contains the path. Each entry uses the
            // relative path from SplitPath and the container's frozen state, and is built lazily.
            return SplitPath(absPath).Select(p =>
            {
                return new FrozenFile(p.Item2, p.Item1.Freeze(), null, -1, actualIsDirectory, mimeType, DateTime.MinValue, default(DateTime));
            });
        }

    }
}

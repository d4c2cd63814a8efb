/*
 * Decides which sync action one path needs by comparing up to three snapshots of it: the local
 * file, the database record and the remote object. CheckChange builds a three-bit mask from which
 * snapshots are non-null and calls the matching handler from a table that the static constructor
 * fills. Most handlers first check that the path is in Unicode composed form (FormC) and, if it is
 * not, return a normalization change. A handler returns a Change describing the action, or returns
 * null after possibly updating or deleting the database record itself through Model.Instance.
 */
using System;
using System.Linq;
using System.Text;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.AI
{
    /// <summary>
    /// Contains method to check changes between elements
    /// </summary>
    public static class SyncChangeChecker
    {
        /// <summary>
        /// Each value is a separate bit, so every combination of present snapshots gives a distinct
        /// index from 0 to 7 into ChangeHandlers.
        /// </summary>
        [Flags]
        private enum StorageKind
        {
            Local       = 1,
            Database    = 2,
            Remote      = 4,
        }

        private delegate Change HandleChange(FrozenFile local, FrozenFile db, IStorableObject remote);

        /// <summary>
        /// Holds one slot per presence combination, and the static constructor fills all eight, so
        /// the lookup in CheckChange always finds a handler.
        /// </summary>
        private static readonly HandleChange[] ChangeHandlers = new HandleChange[8];

        static SyncChangeChecker()
        {
            ChangeHandlers[(int)StorageKind.Local] = Fs;
            ChangeHandlers[(int)StorageKind.Database] = Db;
            ChangeHandlers[(int)StorageKind.Local | (int)StorageKind.Database] = FsDb;
            ChangeHandlers[(int)StorageKind.Remote] = Remote;
            ChangeHandlers[(int)StorageKind.Local | (int)StorageKind.Remote] = FsRemote;
            ChangeHandlers[(int)StorageKind.Remote | (int)StorageKind.Database] = RemoteDb;
            ChangeHandlers[(int)StorageKind.Remote | (int)StorageKind.Local | (int)StorageKind.Database] = FsRemoteDb;
            ChangeHandlers[0] = Nothing;
        }
        
        public static Change CheckChange(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            // For example, local and remote present with db null gives 1 | 4 = 5, which selects
            // FsRemote.
            return ChangeHandlers[(local == null ? 0 : (int)StorageKind.Local)
                                  | (db == null ? 0 : (int)StorageKind.Database)
                                  | (remote == null ? 0 : (int)StorageKind.Remote)](local, db, remote);
        }

        private static Change Nothing(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            return null;
        }

        /// <summary>
        /// Runs when all three snapshots exist, so this is the only handler that can tell which
        /// side changed since the last sync. Once the folder checks pass, hashes are compared, with
        /// the database hash as the common ancestor.
        /// </summary>
        private static Change FsRemoteDb(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            Change normalize = CheckRemoteNormalization(remote, local.Container);
            if (normalize != null)
                return normalize;
            if (IsFolder(local) && IsFolder(db) && IsFolder(remote))
                return null;
            // A file on one side and a folder on the other cannot be merged, so this is a
            // conflict.
            if (IsFolder(local) != IsFolder(remote))
                return new Change(Change.ActionType.ChangeConflict, local.WithLastUploadDate(db.LastUploadDate), null, false);
            IHash localHash = local.Hash, remoteHash = remote.Hash, databaseHash = db.Hash;
            // When local and remote already agree, no transfer is needed. The database record is
            // rewritten only if it is out of date with the local hash, size or modification date;
            // for two folders the local hash can be null, and then it is always rewritten.
            if ((IsFolder(local) && IsFolder(remote)) || localHash.Equals(remoteHash))
            {
                if (localHash == null || !localHash.Equals(databaseHash) || local.Size != db.Size || local.LastModifiedDate != db.LastModifiedDate)
                {
                    File newDB = Model.Instance.PathController.GetFile(local, true);
                    newDB.Hash = local.Hash;
                    newDB.Size = local.Size;
                    newDB.LastModifiedDate = local.LastModifiedDate;
                    newDB.LastUploadDate = DateTime.MinValue;
                    Model.Instance.DBHandler.Insert(newDB, true);
                }
                return null;
            }
            // All three hashes differ, meaning both sides were edited since the last sync.
            if (!localHash.Equals(databaseHash) && !localHash.Equals(remoteHash) && !remoteHash.Equals(databaseHash))
            {
                return new Change(Change.ActionType.ChangeConflict, local.WithLastUploadDate(db.LastUploadDate), null, false);
            }
            // Here the remote still matches the database, so only the local copy changed and is
            // uploaded. For example, local size 1500 and remote size 1000 give bytesDiff 500.
            if (!localHash.Equals(databaseHash))
            {
                long bytesDiff = local.Size - remote.Size;
                //Update local
                return new Change(Change.ActionType.Upload, local.WithLastUploadDate(db.LastUploadDate), null, false, bytesDiff);
            }
            // Here the local copy matches the database, so only the remote changed and is
            // downloaded. The new snapshot keeps the local path and container but takes the remote
            // hash, size and folder flag.
            if (!localHash.Equals(remoteHash))
            {
                long bytesDiff = remote.Size - local.Size;
                //Update remote
                FrozenFile newR = new FrozenFile(local.RelativePath, local.Container, remote.Hash, remote.Size, remote.Folder,
                    null, DateTime.MinValue);
                return new Change(Change.ActionType.Download, newR.WithLastUploadDate(db.LastUploadDate), null, false, bytesDiff);
            }
            // Every consistent result of the hash comparisons has already returned above.
            Log.Main.Error("Unable to determine change.");
            return null;
        }

        /// <summary>
        /// There is no database record, so a matching local and remote pair gets a new record, and
        /// any mismatch becomes a conflict because neither side can be judged newer.
        /// </summary>
        private static Change FsRemote(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            Change normalize = CheckRemoteNormalization(remote, local.Container);
            if (normalize != null)
                return normalize;
            if ((IsFolder(local) && IsFolder(remote)) || (local.Hash != null && local.Hash.Equals(remote.Hash)))
            {
                File newDB = Model.Instance.PathController.GetFile(local, true);
                newDB.LastModifiedDate = local.LastModifiedDate;
                newDB.LastUploadDate = DateTime.MinValue;
                Model.Instance.DBHandler.Insert(newDB, true);
                return null;
            }
            return new Change(Change.ActionType.ChangeConflict, local, null, false);
        }

        /// <summary>
        /// The remote copy is gone. An item that is unchanged since the record was made is deleted
        /// locally, with a negative size. An edited local file is uploaded again instead.
        /// </summary>
        private static Change FsDb(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            Change normalize = CheckLocalNormalization(local);
            if (normalize != null)
                return normalize;
            if (IsFolder(local) != IsFolder(db))
                return new Change(Change.ActionType.ChangeConflict, local.WithLastUploadDate(db.LastUploadDate), null, false, local.Size);
            return (IsFolder(local) && IsFolder(db)) || local.Hash.Equals(db.Hash)
                       ? new Change(Change.ActionType.LocalDelete, local.WithLastUploadDate(db.LastUploadDate), null, false, -local.Size)
                       : new Change(Change.ActionType.Upload, local.WithLastUploadDate(db.LastUploadDate), null, false, local.Size);
        }

        private static Change RemoteDb(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            // If the remote path is not normalized, the stale database record is removed before
            // the normalization change is returned.
            Change normalize = CheckRemoteNormalization(remote, db.Container);
            if (normalize != null)
            {
                //Delete from DB
                Model.Instance.DBHandler.Delete(Model.Instance.PathController.GetFile(db, false, true), true);
                return normalize;
            }

            FrozenFile newR = new FrozenFile(db.RelativePath, db.Container, remote.Hash, remote.Size, remote.Folder, 
                remote.MimeType, DateTime.MinValue);

            // The local copy is gone. An unchanged remote item is deleted remotely, while an
            // edited one is downloaded again.
            return (remote.Folder && db.Folder) || remote.Hash.Equals(db.Hash)
                       ? new Change(Change.ActionType.RemoteDelete, newR.WithLastUploadDate(db.LastUploadDate), null, false, -remote.Size)
                       : new Change(Change.ActionType.Download, newR.WithLastUploadDate(db.LastUploadDate), null, false, remote.Size);
        }

        /// <summary>
        /// A new local item with no history: a folder is created remotely and a file is uploaded
        /// with its full size.
        /// </summary>
        private static Change Fs(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            Change normalize = CheckLocalNormalization(local);
            if (normalize != null)
                return normalize;
            return new Change(IsFolder(local) ? Change.ActionType.RemoteMkdir : Change.ActionType.Upload, local, null, false, local.Size);
        }

        private static Change Remote(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            // No local or database snapshot supplies a container, so it is looked up by the remote
            // container's name.
            FrozenLocalContainer container = Model.Instance.PathController.GetContainerByName(remote.IContainer.Name).Freeze();
            Change normalize = CheckRemoteNormalization(remote, container);
            if (normalize != null)
                return normalize;
            FrozenFile newR = new FrozenFile(remote.RelativePath, container, remote.Hash, remote.Size, remote.Folder,
                remote.MimeType, DateTime.MinValue);
            return new Change(IsFolder(remote) ? Change.ActionType.LocalMkdir : Change.ActionType.Download, newR, null, false, remote.Size);
        }

        /// <summary>
        /// Both copies are gone, so only the leftover database record is removed. If GetFile throws
        /// HubicFileNotFoundException, there is nothing to delete.
        /// </summary>
        private static Change Db(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            try
            {
                Model.Instance.DBHandler.Delete(Model.Instance.PathController.GetFile(db, false, true), true);
            }
            catch (RootPathController.HubicFileNotFoundException)
            {
                // Ignored
            }
            return null;
        }

        private static Change CheckRemoteNormalization(IStorableObject f, FrozenLocalContainer cont)
        {
            // A path with a letter followed by a combining accent is not in FormC; the same path
            // with the precomposed letter is.
            if (f.RelativePath.IsNormalized(NormalizationForm.FormC) == false)
            {
                FrozenFile renameFile = new FrozenFile(f.RelativePath, cont, f.Hash, f.Size, f.Folder, f.MimeType, DateTime.MinValue);
                return new Change(Change.ActionType.Normalize, renameFile, null, true, 0L, true);
            }
            return null;
        }

        /// <summary>
        /// Public local counterpart of CheckRemoteNormalization that returns a LocalNormalize
        /// change carrying the unchanged local snapshot.
        /// </summary>
        public static Change CheckLocalNormalization(FrozenFile f)
        {
            if (f.RelativePath.IsNormalized(NormalizationForm.FormC) == false)
                return new Change(Change.ActionType.LocalNormalize, f, null, true, 0L, true);
            return null;
        }

        /// <summary>
        /// The handlers pass FrozenFile and remote objects alike, so FrozenFile is usable wherever
        /// IStorableObject is expected.
        /// </summary>
        private static bool IsFolder(IStorableObject file)
        {
            return file.Folder;
        }
    }
}

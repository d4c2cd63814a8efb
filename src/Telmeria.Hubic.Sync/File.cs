/*
 * Maps local files and folders to database rows through PetaPoco, with SyncFile rows in "files"
 * keyed by SyncId and BackupFile rows in "backupFiles" keyed by BackupId. Each resolves its
 * container id through the path controller. Property setters normalise input: paths lose leading
 * and trailing slashes and dates become UTC. The hash is stored as serialized bytes and rebuilt
 * through the current account. Update refreshes a record from the file system, Delete removes a
 * record together with every record beneath it, and Freeze produces an immutable FrozenFile
 * snapshot used for comparison and as a dictionary key.
 */
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using PetaPoco;
using System;
using System.Linq;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// ExplicitColumns maps only members marked Column, so Hash, Container and LocalPath are not
    /// stored directly.
    /// </summary>
    [PrimaryKey("Id", autoIncrement = true)]
    [ExplicitColumns]
    public abstract class File : GenericDAO, IStorableObject
    {
        private string _relativePath;
        private DateTime _lastModifiedDate;
        private DateTime _lastUploadDate;

        public abstract void Delete();

        public File() { }
        public File(string relativePath, LocalContainer container, DateTime lastModified, long size, IHash hash, bool folder)
        {
            this.RelativePath = relativePath;
            this.Container = container;
            this.LastModifiedDate = lastModified;
            this.Size = size;
            this.Hash = hash;
            this.Folder = folder;
        }

        /// <summary>
        /// Searches only the "files" table for a row with the same serialized hash and a
        /// modification date within 1/86400 of a day, which is one second, using SQLite's
        /// julianday; it returns the first match frozen, or null.
        /// </summary>
        public static FrozenFile FindCopyOf(FrozenFile src)
        {
            var existingFiles = Model.Instance.DBHandler.Select<SyncFile>(Sql.Builder.Where("Hash = @0 AND abs(julianday(LastModifiedDate) - julianday(@1)) < (1.0/86400)", src.Hash.Serialize(), src.LastModifiedDate));
            return existingFiles.FirstOrDefault()?.Freeze();
        }

        /// <summary>
        /// Update() rereads the file system at the new location, so the new path must already exist
        /// there.
        /// </summary>
        public void Update(LocalContainer container, string relativePath)
        {
            this.RelativePath = relativePath;
            this.Container = container;
            this.Update();
        }

        /// <summary>
        /// Without an argument, the info is read from LocalPath. Folders get a null hash and zero
        /// size; files only get a new size, and their hash is left unchanged.
        /// </summary>
        public void Update(IFileInfo info = null)
        {
            info = info ?? PlatformManager.Instance.FileSystem.Info(LocalPath);
            this.LastModifiedDate = info.LastWriteTimeUtc;
            if (info.Folder)
            {
                this.Folder = true;
                this.Hash = null;
                this.Size = 0;
                return;
            }
            if (info.Exists)
            {
                this.Folder = false;
                this.Size = info.Size;
                return;
            }
            // LastModifiedDate has already been overwritten when this exception is thrown for a
            // missing path.
            throw new ApplicationException(String.Format(Translations.FILE_NOT_EXISTS, LocalPath));
        }

        public FrozenFile Freeze()
        {
            // The snapshot also freezes the container.
            return new FrozenFile(RelativePath, Container.Freeze(), Hash, Size, Folder, MimeType, LastModifiedDate, LastUploadDate);
        }

        #region IStorableObject members

        [Column]
        public string RelativePath 
        {
            get
            {
                return _relativePath;
            }
            set
            {
                // For example "/a/b/" is stored as "a/b"; a null value throws here.
                _relativePath = value.Trim('/');
            }
        }
        [Column]
        public DateTime LastModifiedDate 
        { 
            get { return _lastModifiedDate; } 
            // A value of Unspecified kind, such as one read back from the database, is treated as
            // local time by ToUniversalTime.
            set { _lastModifiedDate = value.ToUniversalTime(); }
        }
        [Column]
        public DateTime LastUploadDate
        {
            get { return _lastUploadDate; }
            set { _lastUploadDate = value.ToUniversalTime(); }
        }
        [Column]
        public long Size { get; set; }
        /// <summary>
        /// The setter needs Model.Instance.CurrentAccount, so rows can be loaded only once an
        /// account is current.
        /// </summary>
        [Obsolete("only for ORM", false)]
        [Column("Hash")]
        public byte[] SerializedHash
        {
            get
            {
                return this.Hash == null ? null : this.Hash.Serialize();
            }
            set
            {
                this.Hash = value == null ? null : Model.Instance.CurrentAccount.DeserializeHash(value);
            }
        }
        [Column]
        public bool Folder { get; set; }

        public string MimeType
        {
            get
            {
                // These records never carry a MIME type.
                return null;
            }
        }
        /// <summary>
        /// Not a column; it is persisted through SerializedHash.
        /// </summary>
        public IHash Hash { get; set; }
        public LocalContainer Container { get; set; }
        public IContainer IContainer { get { return Container; } }



        #endregion

        public string LocalPath
        {
            get 
            {
                return PathUtils.Combine(Container.LocalPath, RelativePath);
            }
        }

        /// <summary>
        /// Folders never need an update. A file needs one when it has no hash, its size differs or
        /// its date differs by one second or more.
        /// </summary>
        public bool NeedsUpdate(DateTime lastWriteDate, long size)
        {
            return !Folder && (Hash == null || Size != size || !lastWriteDate.IsSameAs(LastModifiedDate, 1));
        }
    }


    [TableName("files")]
    public sealed class SyncFile : File
    {
        public SyncFile() { }
        public SyncFile(string relativePath, SynchronizedDir container, DateTime lastModified, long size, IHash hash, bool folder)
            : base(relativePath, container, lastModified, size, hash, folder)
        {
        }

        /// <summary>
        /// The getter reads Container.Id.Value, so the container must already have an id; the
        /// setter fails to resolve unless the path controller knows that id.
        /// </summary>
        [Column]
        public long SyncId
        {
            get
            {
                return Container.Id.Value;
            }
            set
            {
                Container = Model.Instance.PathController.GetContainerById<SynchronizedDir>(value);
            }
        }

        public override void Delete()
        {
            // Deletes the exact row and every row whose path starts with RelativePath plus "/":
            // "docs" removes "docs" and "docs/a.txt" but not "docs2". For the root path the prefix
            // is empty, so every row of the container matches.
            var sql = new Sql().Where("SyncId = @0 AND (RelativePath = @1 OR RelativePath LIKE @2 ESCAPE '\\')", Container.Id, RelativePath, LikePrefix(RelativePath == "" ? "" : RelativePath + '/'));
            Model.Instance.DBHandler.Delete<SyncFile>(sql);
        }
    }



    [TableName("backupFiles")]
    public sealed class BackupFile : File
    {
        public BackupFile() { }
        public BackupFile(string relativePath, BackupDir container, DateTime lastModified, long size, IHash hash, bool folder)
            : base(relativePath, container, lastModified, size, hash, folder)
        {
        }

        [Column]
        public long BackupId
        {
            get
            {
                return Container.Id.Value;
            }
            set
            {
                Container = Model.Instance.PathController.GetContainerById<BackupDir>(value);
            }
        }

        public override void Delete()
        {
            // Applies the same exact-path-or-descendant rule as SyncFile.Delete to the
            // "backupFiles" table.
            var sql = new Sql().Where("BackupId = @0 AND (RelativePath = @1 OR RelativePath LIKE @2 ESCAPE '\\')", Container.Id, RelativePath, LikePrefix(RelativePath == "" ? "" : RelativePath + '/'));
            Model.Instance.DBHandler.Delete<BackupFile>(sql);
        }
    }

    /// <summary>
    /// Represents an object as it was defined at a given time.
    /// Use this only for comparison or as hash dictionary key. Do not try to use properties LocalPath for example: it is not guaranteed to be consistent.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("object:{IContainer.Name}/{RelativePath}")]
    public class FrozenFile : IStorableObject
    {
        public string RelativePath { get; private set; }
        public FrozenLocalContainer Container { get; private set; }
        public IContainer IContainer { get { return this.Container; } }
        public IHash Hash { get; private set; }
        public long Size { get; private set; }
        public bool Folder { get; private set; }
        public string MimeType { get; private set; }
        public DateTime LastModifiedDate { get; private set; }
        public DateTime LastUploadDate { get; private set; }
        /// <summary>
        /// Null when the frozen container has no local path.
        /// </summary>
        public string LocalPath { get { return Container.LocalPath != null ? PathUtils.Combine(Container.LocalPath, RelativePath) : null; } }

        /// <summary>
        /// Hash may be null, and lastUploadDate defaults to DateTime.MinValue; unlike File, no UTC
        /// conversion is applied to either date.
        /// </summary>
        public FrozenFile(string relativePath, FrozenLocalContainer container, IHash hash, long size, bool folder, string mimeType, DateTime lastModifiedDate, DateTime lastUploadDate = default(DateTime))
        {
            if (relativePath == null)
            {
                throw new ArgumentNullException("relativePath");
            }

            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            this.RelativePath = relativePath;
            this.Container = container;
            this.Hash = hash;
            this.Size = size;
            this.Folder = folder;
            this.MimeType = mimeType;
            this.LastModifiedDate = lastModifiedDate;
            this.LastUploadDate = lastUploadDate;
        }

        /// <summary>
        /// Returns a new snapshot and leaves this one unchanged, so it stays valid as a dictionary
        /// key.
        /// </summary>
        public FrozenFile WithLastUploadDate(DateTime lastUploadDate)
        {
            return new FrozenFile(this.RelativePath, this.Container, this.Hash, this.Size, this.Folder, this.MimeType, this.LastModifiedDate, lastUploadDate);
        }
    }
}

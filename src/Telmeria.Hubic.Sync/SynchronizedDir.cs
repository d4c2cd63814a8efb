using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.AI;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using PetaPoco;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// A container mapping a local folder to a container.
    /// </summary>
    [TableName("synchronizedDirs")]
    public sealed class SynchronizedDir : LocalContainer
    {
        #region Attributes

        private bool _isActive;

        #endregion


        #region Constructors

        /// <summary>
        /// Creates an inactive SynchronizedDir.
        /// </summary>
        [Obsolete("For ORM only.")]
        public SynchronizedDir()
        {
            Filters = Enumerable.Empty<string>();
            UserFilters = new CompositeFilter(Enumerable.Empty<IChangeFilter>());
        }

        /// <summary>
        /// Creates a new SynchronizedDir.
        /// </summary>
        /// <param name="name">The container's name, not <code>null</code>.</param>
        /// <param name="localPath">Its local path, not <code>null</code>.</param>
        /// <param name="isActive">Is it synchronized?</param>
        public SynchronizedDir(string name, string localPath, bool isActive)
            : base(name)
        {
            Filters = Enumerable.Empty<string>();
            UserFilters = new CompositeFilter(Enumerable.Empty<IChangeFilter>());

            IsActive = isActive;
            LocalPath = localPath;
        }

        #endregion


        #region Properties

        /// <summary>
        /// Gets or sets the local path.
        /// </summary>
        [Column]
        public override string LocalPath
        {
            get
            {
                return base.LocalPath;
            }
            set
            {
                string old = base.LocalPath;
                base.LocalPath = value;

                // The getter may not return what was set, so this compares the stored path with
                // the previous one and returns when they match.
                if (LocalPath == old)
                    return;

                // Any other outcome drops all stored file records for this container, since they
                // describe files under the previous folder.
                if (!String.IsNullOrEmpty(LocalPath) && !IsLoading)
                {
                    FlushFiles();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the container is active, known by the DBHandler and synchronizable.
        /// </summary>
        [Column]
        public bool IsActive
        {
            // A container whose path is null reads as inactive whatever was stored, so clearing
            // the path disables it without touching the flag.
            get
            {
                // Force early disabling so that we need not to update IsActive from everywhere.
                return _isActive && LocalPath != null;
            }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    // While the ORM loads a row, no change event is raised.
                    if (!IsLoading)
                        Model.Instance.PathController.RaiseContainerChangedEvent(this, ContainerChangedEvent.EventKind.Changed, "IsActive");
                }
            }
        }

        /// <summary>
        /// Gets or sets the serialized view of Filters.
        /// This is an ORM property.
        /// </summary>
        [Column(Name = "Filters")]
        [Obsolete("For ORM only.")]
        public string SerializedFilters
        {
            get
            {
                return JsonConvert.SerializeObject(Filters);
            }
            set
            {
                // A null or empty column becomes an empty filter set; any other value must be a
                // JSON array of strings.
                ChangeFilters(String.IsNullOrEmpty(value) ?
                    Enumerable.Empty<string>():
                    JsonConvert.DeserializeObject<List<string>>(value));
            }
        }

        /// <summary>
        /// Gets a user-friendly display name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return Name;
            }
        }

        /// <summary>
        /// Gets its type.
        /// </summary>
        public override ContainerKind Kind
        {
            get
            {
                return ContainerKind.Synchronization;
            }
        }

        /// <summary>
        /// Gets the user filter.
        /// </summary>
        public IChangeFilter UserFilters { get; private set; }

        /// <summary>
        /// Gets the folder filter instances.
        /// </summary>
        public override IChangeFilter Filter
        {
            get
            {
                // Built on each read, so a new UserFilters set takes effect at once, after the
                // system filters.
                return new CompositeFilter(HubicApiProducer.SystemFilters, UserFilters);
            }
        }

        /// <summary>
        /// Gets the user filters as strings.
        /// </summary>
        public IEnumerable<string> Filters { get; private set; }

        /// <summary>
        /// Gets whether the container is completely synchronized.
        /// </summary>
        public bool IsConsistent
        {
            get
            {
                IDictionary<string, string> metadata = Model.Instance.CurrentAccount.Metadata(this, System.Threading.CancellationToken.None);
                // Consistent once the account metadata holds any key starting with this prefix,
                // ignoring case.
                return metadata.Keys.Any(n => n.StartsWith("hubic-syncfolder-lastsync-", StringComparison.InvariantCultureIgnoreCase));
            }
        }


        #endregion


        #region Public Methods

        /// <summary>
        /// Checks the health of this container.
        /// </summary>
        /// <returns>Whether this container can be considered synchronized.</returns>
        public bool CheckHealth()
        {
            // Inactive or pathless containers are never healthy, and the file system is not
            // queried for them.
            if (!IsActive || String.IsNullOrEmpty(LocalPath))
                return false;

            IFileInfo folder = PlatformManager.Instance.FileSystem.Info(LocalPath);
            // The path must exist and be a folder; an existing plain file fails the check.
            if (folder.Exists && folder.Folder)
                return true;

            Log.Main.Warn("Synchronized directory {0} does not exist.", LocalPath);
            return false;
        }

        /// <summary>
        /// Changes the set of filters this instance uses to ignore changes, and the actual containers changes to match the new filters.
        /// </summary>
        /// <param name="newFilters">The new set of filters as relative paths, None is replaced as an empty set of filters.</param>
        public void ChangeFilters(IEnumerable<string> newFilters)
        {
            // Copied into an array so later changes to the caller's sequence do not alter the
            // filters. A null argument throws here.
            Filters = newFilters.ToArray();

            // Each filter "a/b" excludes everything under "/a/b/".
            UserFilters = new CompositeFilter(from f in Filters select new RelativePathFilter("/" + f + "/*"));

            // Stored records for each filtered path and everything below it (the '/' keeps
            // siblings such as "a/bc" for "a/b") are deleted so excluded files are no longer
            // tracked.
            foreach (string filter in Filters)
            {
                Model.Instance.DBHandler.Delete<SyncFile>(Sql.Builder
                        .Where("SyncId = @0 AND (RelativePath = @1 OR RelativePath LIKE @2 ESCAPE '\\')",
                        Id, filter, GenericDAO.LikePrefix(filter + '/')));
            }

            if (!IsLoading)
                Model.Instance.PathController.RaiseContainerChangedEvent(this, ContainerChangedEvent.EventKind.Changed, "Filters");
        }

        /// <summary>
        /// Removes the knowledge about files managed by this container.
        /// </summary>
        public override void FlushFiles()
        {
            Model.Instance.DBHandler.Delete<SyncFile>(new Sql().Where("SyncId = @0", Id));
        }

        /// <summary>
        /// Gets actually all files located under a given folder.
        /// </summary>
        /// <param name="prefix">The folder's relative path.</param>
        /// <returns>The files contained under it, maybe empty but not <code>null</code>.</returns>
        public override IEnumerable<File> ContainedFiles(string prefix)
        {
            // Trailing slashes are ignored, so "a/" and "a" select the same rows, and "/" selects
            // the whole container.
            prefix = prefix.TrimEnd('/');
            Sql sql = new Sql();

            if (prefix == string.Empty)
                sql = sql.Where("SyncId = @0", Id);
            else
                sql = sql.Where("SyncId = @0 AND (RelativePath = @1 OR RelativePath LIKE @2 ESCAPE '\\')",
                    Id, prefix, GenericDAO.LikePrefix(prefix == "" ? "" : prefix + '/'));

            // Binary collation orders paths by their raw characters, independent of case or
            // locale.
            return Model.Instance.DBHandler.Select<SyncFile>(sql.OrderBy("RelativePath COLLATE BINARY"));
        }

        /// <summary>
        /// Gets a file in this container.
        /// </summary>
        /// <param name="relativePath">The file's relative path.</param>
        /// <returns>The file, or <code>null</code> of no such file exists.</returns>
        public override File GetFile(string relativePath)
        {
            Sql sql = new Sql().Where("SyncId = @0 AND RelativePath = @1", Id, relativePath);
            return Model.Instance.DBHandler.SelectOne<SyncFile>(sql);
        }

        /// <summary>
        /// Creates a pseudo-file in the local filesystem so that checks on files do not need case analysis.
        /// </summary>
        /// <param name="relativePath">The file's relative path.</param>
        /// <param name="lastModifiedDate">The date at which it was last modified locally.</param>
        /// <param name="size">Its size in bytes.</param>
        /// <param name="hash">Its hash.</param>
        /// <param name="folder">Is it a folder?</param>
        /// <returns>In fact, a SyncFile instance.</returns>
        public override File CreateFile(string relativePath, DateTime lastModifiedDate, long size, IHash hash, bool folder)
        {
            // Only builds the object; nothing is written to the database here.
            return new SyncFile(relativePath, this, lastModifiedDate, size, hash, folder);
        }

        /// <summary>
        /// Does some magic trick to know if a change in remote was a local change.<br/>
        /// That is, was the object changed compared to last syncing.
        /// </summary>
        /// <param name="local">The local file.</param>
        /// <param name="db">The knowledge we had about this file at last synchronization.</param>
        /// <param name="remote">The remote file.</param>
        /// <returns>A change.</returns>
        public override Change CheckChange(FrozenFile local, FrozenFile db, IStorableObject remote)
        {
            return SyncChangeChecker.CheckChange(local, db, remote);
        }

        #endregion
    }
}

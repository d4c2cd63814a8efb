using System;
using System.Collections.Generic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Sync.Database;
using Telmeria.Hubic.Sync.Miscellaneous;
using PetaPoco;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// A local folder bound to a remote container, stored as one row of the local database.
    /// </summary>
    [PrimaryKey("Id", autoIncrement = true)]
    [ExplicitColumns]
    public abstract class LocalContainer : GenericDAO, IContainer
    {
        private string _localPath;

        /// <summary>
        /// Creates a container being loaded by the ORM; no change event is raised until the load
        /// is over.
        /// </summary>
        protected LocalContainer()
        {
            IsLoading = true;
        }

        protected LocalContainer(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets the container's name, which is also the remote container's name.
        /// </summary>
        [Column]
        public string Name { get; protected set; }

        /// <summary>
        /// Gets or sets the local folder, normalized with a trailing '/' ("C:\a" is stored as
        /// "C:/a/"). null and "" are kept as they are. A real change raises a Changed event; a sync
        /// folder nested in another one, or holding one, is refused with NestedSyncException.
        /// </summary>
        [Column]
        public virtual string LocalPath
        {
            get { return _localPath; }
            set
            {
                string path = value == null ? null : PathUtils.NormalizedPath(value);
                if (!string.IsNullOrEmpty(path))
                    path += '/';
                if (path == _localPath)
                    return;

                if (!IsLoading && !string.IsNullOrEmpty(path) && Kind == ContainerKind.Synchronization)
                    Model.Instance.PathController.CheckNestedSync(this, path);

                _localPath = path;
                if (!IsLoading)
                    Model.Instance.PathController.RaiseContainerChangedEvent(this, ContainerChangedEvent.EventKind.Changed, "LocalPath");
            }
        }

        public abstract string DisplayName { get; }

        public abstract ContainerKind Kind { get; }

        /// <summary>
        /// Gets the filter of the paths this container ignores.
        /// </summary>
        public abstract IChangeFilter Filter { get; }

        /// <summary>
        /// Gets the container's root folder as a frozen object.
        /// </summary>
        public FrozenFile File
        {
            get { return new FrozenFile(string.Empty, Freeze(), null, 0, true, Backend.DIRECTORY_CONTENT_TYPE, DateTime.MinValue); }
        }

        /// <summary>
        /// Is the ORM still filling this object?
        /// </summary>
        protected internal bool IsLoading { get; internal set; }

        /// <summary>
        /// Removes the stored records of the files of this container.
        /// </summary>
        public abstract void FlushFiles();

        /// <summary>
        /// Gets the stored files at or below a relative path, ordered by RelativePath (binary).
        /// </summary>
        public abstract IEnumerable<File> ContainedFiles(string prefix);

        /// <summary>
        /// Gets a stored file, or null.
        /// </summary>
        public abstract File GetFile(string relativePath);

        /// <summary>
        /// Builds a file record of this container without storing it.
        /// </summary>
        public abstract File CreateFile(string relativePath, DateTime lastModifiedDate, long size, IHash hash, bool folder);

        /// <summary>
        /// Tells which change brings the local, stored and remote states of one path together.
        /// </summary>
        public abstract Change CheckChange(FrozenFile local, FrozenFile db, IStorableObject remote);

        public FrozenLocalContainer Freeze()
        {
            return new FrozenLocalContainer(Name, LocalPath, Kind, DisplayName);
        }
    }
}

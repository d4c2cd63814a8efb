/*
 * A single abstract factory for platform services: file watchers, the account backend,
 * credentials, database provider, links, file system, startup launcher and file filters.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Net;
using System.Security;

namespace Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific
{
    public interface ILink
    {
        void CreateLinks(string path);
        void UpdateLinks(string newPath);
        void RemoveLinks();
    }

    public abstract class PlatformManager
    {
        /// <summary>
        /// The setter is protected, so only a subclass can install the instance. It stays null
        /// until one does, and callers must wait for that first.
        /// </summary>
        static public PlatformManager Instance { get; protected set; }
        
        /// <summary>
        /// Defaults to null; subclasses override it to supply a value.
        /// </summary>
        public virtual string UpdateChannel { get { return null; } }

        public abstract IFSWatcher MakeFSWatcher(string path);
        public abstract Telmeria.Hubic.Interface.IAccountHandler MakeBackend();
        public abstract NetworkCredential CreateNetworkCredential(string username, SecureString password);
        public abstract DbProviderFactory DbProviderFactory { get; }
        public abstract ILink Link { get; }
        public abstract Telmeria.Hubic.Interface.IVirtualFileSystem FileSystem { get; }

        /// <summary>
        /// Passing true installs the startup launcher and passing false removes it; the subclass
        /// carries out both.
        /// </summary>
        public abstract void SetStartupLauncher(bool install);

        public abstract IEnumerable<string> SystemFilters { get; }
        public abstract IEnumerable<string> SystemMetaFiles { get; }
    }
}

/*
 * Installs a minimal platform for the client tests that provides SQLite through ADO.NET and the
 * deletion of a single file. Every other platform and file-system member throws
 * NotSupportedException, so any code under test that reaches for watchers, backends, links,
 * listings or moves fails at once. Install replaces the process-wide PlatformManager.Instance, and
 * the class serves as its own virtual file system.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Net;
using System.Security;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;

namespace Client.Tests
{
    /// <summary>
    /// What the backups need from the platform: the SQLite factory and deleting a database file.
    /// </summary>
    internal sealed class TestPlatform : PlatformManager, IVirtualFileSystem
    {
        public static void Install()
        {
            // The type check makes repeated Install calls keep the first TestPlatform. Any other
            // PlatformManager that was installed earlier is still replaced.
            if (!(Instance is TestPlatform))
                Instance = new TestPlatform();
        }

        public override DbProviderFactory DbProviderFactory => SQLiteFactory.Instance;
        /// <summary>
        /// Returning this routes every FileSystem call to the IVirtualFileSystem members of this
        /// same object.
        /// </summary>
        public override IVirtualFileSystem FileSystem => this;

        public void Delete(string path, bool recursive, bool useRecycleBin)
        {
            // Removes one file at the given path. The recursive and useRecycleBin arguments have
            // no effect, so a folder path is not deleted as a tree.
            System.IO.File.Delete(path);
        }

        /// <summary>
        /// From here to the end, each member throws NotSupportedException, so a call that reaches
        /// one shows up as an exception rather than as a silent default.
        /// </summary>
        public override IFSWatcher MakeFSWatcher(string path) { throw new NotSupportedException(); }
        public override IAccountHandler MakeBackend() { throw new NotSupportedException(); }
        public override NetworkCredential CreateNetworkCredential(string username, SecureString password) { throw new NotSupportedException(); }
        public override ILink Link { get { throw new NotSupportedException(); } }
        public override void SetStartupLauncher(bool install) { throw new NotSupportedException(); }
        public override IEnumerable<string> SystemFilters { get { throw new NotSupportedException(); } }
        public override IEnumerable<string> SystemMetaFiles { get { throw new NotSupportedException(); } }
        public IFileInfo Info(string path) { throw new NotSupportedException(); }
        public bool Exists(string path) { throw new NotSupportedException(); }
        public IEnumerable<IFileInfo> List(string folderPath) { throw new NotSupportedException(); }
        public void Mkdir(string path) { throw new NotSupportedException(); }
        public void Move(string sourcePath, string destPath) { throw new NotSupportedException(); }
        public void Copy(string sourcePath, string destPath) { throw new NotSupportedException(); }
        public void Notify(string path, string origin) { throw new NotSupportedException(); }
        public string GetPhysicalPath(string path) { throw new NotSupportedException(); }
        public string SanitizeFileName(string fileName) { throw new NotSupportedException(); }
        public StringComparer PathComparer { get { throw new NotSupportedException(); } }
        public bool NeedsNormalization { get { throw new NotSupportedException(); } }
    }
}

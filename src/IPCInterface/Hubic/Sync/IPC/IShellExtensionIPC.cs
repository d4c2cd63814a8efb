/*
 * Declares the calls the shell extension makes, each keyed by an absolute path except
 * DownloadOlderVersion, which takes a version id.
 */
using System;

namespace Telmeria.Hubic.Sync.IPC
{
    /// <summary>
    /// Interface exposed to the ShellExtension
    /// </summary>
    public interface IShellExtensionIPC
    {
        void Publish(string absolutePath);
        void Unpublish(string absolutePath);
        string GetPublishUrl(string absolutePath);
        /// <summary>
        /// Status values come back as int out parameters rather than enum types.
        /// </summary>
        void GetItemStatus(string absolutePath, out int status, out int backupStatus, out Boolean published, out Boolean canBePublished);
        Tuple<long, DateTime>[] GetOlderVersions(string absolutePath);
        void DownloadOlderVersion(long versionId);
        void CreateBackup(string absolutePath);
        void IncrementBackup(string absolutePath);
    }

}

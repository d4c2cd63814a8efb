using Telmeria.Hubic.Sync.IPC;
using Telmeria.Utility;
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Telmeria.Hubic.Sync.ShellExtension
{
    /// <summary>
    /// The extension's own names for the sync status the app sends, with the values of the IPC
    /// enum so the integer read from the channel converts by a cast.
    /// </summary>
    public enum SyncStatus
    {
        none = (int)IPC.SyncStatus.NoStatus,
        inSync = (int)IPC.SyncStatus.Synchronized,
        notInSync = (int)IPC.SyncStatus.Unsynchronized,
        unknown = (int)IPC.SyncStatus.Error
    }

    /// <summary>
    /// The extension's own names for the backup status: backup offers "Create backup", outOfDate
    /// shows it disabled, root offers "Increment backup" and version lists older versions.
    /// </summary>
    public enum BackupStatus
    {
        none = (int)IPC.BackupStatus.NoStatus,
        backup = (int)IPC.BackupStatus.CanCreateBackup,
        root = (int)IPC.BackupStatus.IsBackupRoot,
        version = (int)IPC.BackupStatus.IsBackupContent,
        outOfDate = (int)IPC.BackupStatus.CannotCreateBackup
    }

    /// <summary>
    /// Client of the app's IShellExtensionIPC server. Explorer's process is shared with other
    /// extensions, so the client channel gets a name of its own.
    /// </summary>
    public sealed class ShellExtensionIPCProxy
    {
        public struct ItemStatus
        {
            public SyncStatus Status;
            public BackupStatus BackupStatus;
            public bool Published;
            public bool CanBePublished;
        }

        static readonly Lazy<ShellExtensionIPCProxy> _instance = new Lazy<ShellExtensionIPCProxy>(() => new ShellExtensionIPCProxy());

        public static ShellExtensionIPCProxy Instance
        {
            get { return _instance.Value; }
        }

        private readonly IShellExtensionIPC _server;

        private ShellExtensionIPCProxy()
        {
            IDictionary properties = new Hashtable();
            properties["name"] = "Telmeria.Hubic.Sync.ShellExtension:" + Guid.NewGuid().ToString("N");
            properties["connectionTimeout"] = 2000;
            // The app's server requires a secure channel; Mono's IPC channel, a unix socket, can
            // not be secured and refuses the flag.
            ChannelServices.RegisterChannel(new IpcClientChannel(properties, new BinaryClientFormatterSinkProvider()), Type.GetType("Mono.Runtime") == null);
            _server = (IShellExtensionIPC)Activator.GetObject(typeof(IShellExtensionIPC), IPCConstants.SHELLEXT_URL);
        }

        /// <summary>
        /// Null when the app does not answer (not running, or another user's session).
        /// </summary>
        public ItemStatus? GetItemStatus(string path)
        {
            try
            {
                int status, backupStatus;
                bool published, canBePublished;
                _server.GetItemStatus(path, out status, out backupStatus, out published, out canBePublished);
                return new ItemStatus { Status = (SyncStatus)status, BackupStatus = (BackupStatus)backupStatus, Published = published, CanBePublished = canBePublished };
            }
            catch (Exception ex) when (ex is RemotingException || ex is IOException || ex is SocketException)
            {
                Log.Main.Debug("No status from the app for {0}: {1}", path, ex.Message);
                return null;
            }
        }

        public void Publish(string path)
        {
            _server.Publish(path);
        }

        public void Unpublish(string path)
        {
            _server.Unpublish(path);
        }

        public string GetPublishUrl(string path)
        {
            return _server.GetPublishUrl(path);
        }

        public void CreateBackup(string path)
        {
            _server.CreateBackup(path);
        }

        public void IncrementBackup(string path)
        {
            _server.IncrementBackup(path);
        }

        public Tuple<long, DateTime>[] GetOlderVersions(string path)
        {
            return _server.GetOlderVersions(path);
        }

        public void DownloadOlderVersion(long versionId)
        {
            _server.DownloadOlderVersion(versionId);
        }
    }
}

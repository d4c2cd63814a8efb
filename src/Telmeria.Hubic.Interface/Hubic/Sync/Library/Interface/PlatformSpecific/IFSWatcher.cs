/*
 * A platform-neutral file watcher that raises Changed with the full path of each altered item.
 */
using System;

namespace Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific
{
    public class FileSystemChangedEventArgs : EventArgs
    {
        public readonly string FullPath;

        public FileSystemChangedEventArgs(string fullPath)
        {
            FullPath = fullPath;
        }
    }

    public interface IFSWatcher : IDisposable
    {
        event EventHandler<FileSystemChangedEventArgs> Changed;
    }
}

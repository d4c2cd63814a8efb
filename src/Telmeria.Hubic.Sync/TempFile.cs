using System;
using System.IO;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// A temporary file next to a final path: written through Stream, then moved into place by
    /// MoveToDestination. Its ".telmeria" name is caught by the system filters, so it is never
    /// synchronized. Dispose deletes it when it was not moved.
    /// </summary>
    public sealed class TempFile : IDisposable
    {
        private readonly string _tempPath;
        private bool _moved;

        public Stream Stream { get; private set; }
        public string FinalName { get; private set; }

        /// <summary>
        /// Throws FileSystemError(IllegalFileName) when the final name is not legal locally.
        /// </summary>
        public TempFile(string finalPath)
        {
            var fs = PlatformManager.Instance.FileSystem;
            var name = PathUtils.GetFileName(finalPath);
            if (fs.SanitizeFileName(name) != name)
                throw new FileSystemError(FileSystemError.ErrorKind.IllegalFileName, "Illegal local file name: " + name);

            FinalName = finalPath;
            _tempPath = PathUtils.Combine(PathUtils.GetDirectoryName(finalPath), ".telmeria-" + Guid.NewGuid().ToString("N") + ".tmp");
            Stream = fs.Info(_tempPath).Open(FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Closes the stream and replaces the final file with the temporary one.
        /// </summary>
        public void MoveToDestination()
        {
            var fs = PlatformManager.Instance.FileSystem;
            Stream.Dispose();
            var existing = fs.Info(FinalName);
            if (existing.Exists && !existing.Folder)
                fs.Delete(FinalName, false, false);
            fs.Move(_tempPath, FinalName);
            _moved = true;
        }

        public void Dispose()
        {
            Stream.Dispose();
            if (_moved)
                return;
            try
            {
                PlatformManager.Instance.FileSystem.Delete(_tempPath, false, false);
            }
            catch (Exception e)
            {
                Log.Main.Warn("Cannot delete temporary file {0}: {1}", _tempPath, e);
            }
        }
    }
}

/*
 * Path-based file operations that PlatformManager.FileSystem supplies.
 */
using System;
using System.Collections.Generic;

namespace Telmeria.Hubic.Interface
{
    public interface IVirtualFileSystem
    {
        IFileInfo Info(string path);

        bool Exists(string path);
        IEnumerable<IFileInfo> List(string folderPath);
        void Mkdir(string path);
        void Move(string sourcePath, string destPath);
        void Copy(string sourcePath, string destPath);
        /// <summary>
        /// Both recursive and useRecycleBin are passed through; how they behave is left to the
        /// implementation.
        /// </summary>
        void Delete(string path, bool recursive, bool useRecycleBin);
        void Notify(string path, string origin);
        string GetPhysicalPath(String path);
        string SanitizeFileName(string fileName);
        /// <summary>
        /// Use this comparer for all path equality and lookups, so that the platform's case rules
        /// hold everywhere.
        /// </summary>
        StringComparer PathComparer { get; }
        bool NeedsNormalization { get; }
    }
}

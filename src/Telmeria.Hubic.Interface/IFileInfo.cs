/*
 * Abstract file or folder metadata plus Open, which takes the usual System.IO mode, access and
 * share flags.
 */
using System;
using System.IO;

namespace Telmeria.Hubic.Interface
{
    public interface IFileInfo
    {
        bool Exists { get; }

        Stream Open(FileMode mode, FileAccess access, FileShare share);

        DateTime CreationTimeUtc { get; set; }
        DateTime LastWriteTimeUtc { get; set; }
        string FullName { get; }
        bool Folder { get; }
        long Size { get; }
    }
}

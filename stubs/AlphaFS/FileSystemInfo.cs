// Stand-in for AlphaFS 2.1.3 (Alphaleonis.Win32.Filesystem), used only when building off Windows:
// FileInfo, DirectoryInfo, their EntryInfo (FileSystemEntryInfo) and DriveInfo, as WindowsFileSystem
// uses them, over System.IO on the mapped host path.
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
  public abstract class FileSystemInfo
  {
    protected FileSystemInfo(System.IO.FileSystemInfo info)
    {
      Info = info;
    }

    protected readonly System.IO.FileSystemInfo Info;

    public bool Exists
    {
      get { return Info.Exists; }
    }

    /// <summary>
    /// The entry as found on disk, read now; null when it does not exist.
    /// </summary>
    public FileSystemEntryInfo EntryInfo
    {
      get
      {
        Info.Refresh();
        if (!Info.Exists)
          return null;
        bool folder = (Info.Attributes & FileAttributes.Directory) != 0;
        return new FileSystemEntryInfo(Path.WindowsPath(Info.FullName), folder, folder ? 0 : ((System.IO.FileInfo)Info).Length);
      }
    }
  }

  public sealed class FileInfo : FileSystemInfo
  {
    public FileInfo(string fileName) : base(new System.IO.FileInfo(Path.LocalPath(fileName)))
    {
    }
  }

  public sealed class DirectoryInfo : FileSystemInfo
  {
    public DirectoryInfo(string path) : base(new System.IO.DirectoryInfo(Path.LocalPath(path)))
    {
    }
  }

  public sealed class FileSystemEntryInfo
  {
    internal FileSystemEntryInfo(string fullPath, bool isDirectory, long fileSize)
    {
      FullPath = fullPath;
      IsDirectory = isDirectory;
      FileSize = fileSize;
    }

    public string FullPath { get; private set; }
    public bool IsDirectory { get; private set; }
    public long FileSize { get; private set; }
  }

  /// <summary>
  /// Every path here is on a local disk, the kind Windows calls fixed.
  /// </summary>
  public sealed class DriveInfo
  {
    public DriveInfo(string driveName)
    {
    }

    public DriveType DriveType
    {
      get { return DriveType.Fixed; }
    }
  }
}

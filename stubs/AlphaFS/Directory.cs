// Stand-in for AlphaFS 2.1.3 (Alphaleonis.Win32.Filesystem), used only when building off Windows:
// the Directory members WindowsFileSystem calls, over System.IO on the mapped host path.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alphaleonis.Win32.Filesystem
{
  public static class Directory
  {
    public static bool Exists(string path)
    {
      return System.IO.Directory.Exists(Path.LocalPath(path));
    }

    public static System.IO.DirectoryInfo CreateDirectory(string path)
    {
      return System.IO.Directory.CreateDirectory(Path.LocalPath(path));
    }

    /// <summary>
    /// Entries come back in the form of the given path (long-path prefix kept).
    /// </summary>
    public static IEnumerable<string> EnumerateFileSystemEntries(string path)
    {
      string parent = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return System.IO.Directory.EnumerateFileSystemEntries(Path.LocalPath(path))
        .Select(entry => parent + System.IO.Path.GetFileName(entry));
    }

    public static void Delete(string path, bool recursive, bool ignoreReadOnly)
    {
      string local = Path.LocalPath(path);
      if (!recursive && System.IO.Directory.EnumerateFileSystemEntries(local).Any())
        throw new DirectoryNotEmptyException(path);
      if (ignoreReadOnly && recursive)
        foreach (var file in System.IO.Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories))
          System.IO.File.SetAttributes(file, FileAttributes.Normal);
      System.IO.Directory.Delete(local, recursive);
    }
  }

  /// <summary>
  /// A folder to delete without its content still holds entries.
  /// </summary>
  public class DirectoryNotEmptyException : IOException
  {
    public DirectoryNotEmptyException(string path) : base("The directory is not empty: " + path)
    {
    }
  }
}

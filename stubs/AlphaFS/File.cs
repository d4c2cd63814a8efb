// Stand-in for AlphaFS 2.1.3 (Alphaleonis.Win32.Filesystem), used only when building off Windows:
// the File members WindowsFileSystem calls, over System.IO on the mapped host path.
using System;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
  [Flags]
  public enum MoveOptions
  {
    None = 0,
    ReplaceExisting = 1
  }

  public static class File
  {
    public static bool Exists(string path)
    {
      return System.IO.File.Exists(Path.LocalPath(path));
    }

    public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
    {
      return System.IO.File.Open(Path.LocalPath(path), mode, access, share);
    }

    public static void Copy(string sourcePath, string destinationPath, bool overwrite)
    {
      System.IO.File.Copy(Path.LocalPath(sourcePath), Path.LocalPath(destinationPath), overwrite);
    }

    public static void Move(string sourcePath, string destinationPath, MoveOptions options)
    {
      string dest = Path.LocalPath(destinationPath);
      // With ReplaceExisting, this stub deletes the destination and then moves the file, in two
      // separate steps, whereas AlphaFS hands the replace to a single Windows move call.
      if ((options & MoveOptions.ReplaceExisting) != 0 && System.IO.File.Exists(dest))
        System.IO.File.Delete(dest);
      System.IO.File.Move(Path.LocalPath(sourcePath), dest);
    }

    public static void Delete(string path, bool ignoreReadOnly)
    {
      string local = Path.LocalPath(path);
      if (ignoreReadOnly)
        System.IO.File.SetAttributes(local, FileAttributes.Normal);
      System.IO.File.Delete(local);
    }

    public static DateTime GetCreationTimeUtc(string path)
    {
      return System.IO.File.GetCreationTimeUtc(Path.LocalPath(path));
    }

    public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc)
    {
      System.IO.File.SetCreationTimeUtc(Path.LocalPath(path), creationTimeUtc);
    }

    public static DateTime GetLastWriteTimeUtc(string path)
    {
      return System.IO.File.GetLastWriteTimeUtc(Path.LocalPath(path));
    }

    public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
    {
      System.IO.File.SetLastWriteTimeUtc(Path.LocalPath(path), lastWriteTimeUtc);
    }
  }
}

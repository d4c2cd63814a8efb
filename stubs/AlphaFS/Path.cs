// Stand-in for AlphaFS 2.1.3 (Alphaleonis.Win32.Filesystem), used only when building off Windows:
// the Path members WindowsFileSystem calls. Paths keep the Windows form ("\\?\" long-path prefix,
// backslashes) that WindowsFileSystem builds; LocalPath maps them back to this host's paths.
using System.Linq;

namespace Alphaleonis.Win32.Filesystem
{
  public static class Path
  {
    public const char DirectorySeparatorChar = '\\';
    public const string LongPathPrefix = @"\\?\";
    public const string LongPathUncPrefix = @"\\?\UNC\";
    public const string UncPrefix = @"\\";

    public static bool IsLongPath(string path)
    {
      return path.StartsWith(LongPathPrefix);
    }

    public static bool IsUncPath(string path)
    {
      return path.StartsWith(LongPathUncPrefix) || (path.StartsWith(UncPrefix) && !IsLongPath(path));
    }

    /// <summary>
    /// "\\?\UNC\srv\share" gives "\\srv\share", "\\?\C:\a" gives "C:\a"; other paths are kept.
    /// </summary>
    public static string GetRegularPath(string path)
    {
      if (path.StartsWith(LongPathUncPrefix))
        return UncPrefix + path.Substring(LongPathUncPrefix.Length);
      return IsLongPath(path) ? path.Substring(LongPathPrefix.Length) : path;
    }

    /// <summary>
    /// This host has no 8.3 names: the path is its own short form.
    /// </summary>
    public static string GetShort83Path(string path)
    {
      return path;
    }

    /// <summary>
    /// The characters Windows refuses in a file name: control characters and &lt;&gt;:"/\|?*.
    /// </summary>
    public static char[] GetInvalidFileNameChars()
    {
      return Enumerable.Range(0, 32).Select(c => (char)c).Concat("\"<>|:*?\\/").ToArray();
    }

    /// <summary>
    /// The host path for a Windows-form path: without the long-path prefix, with '/' separators;
    /// the root, whose separator WindowsFileSystem trims, is "/".
    /// </summary>
    internal static string LocalPath(string path)
    {
      string local = GetRegularPath(path).Replace(DirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
      return local.Length == 0 ? System.IO.Path.DirectorySeparatorChar.ToString() : local;
    }

    /// <summary>
    /// The Windows form of a host path, as AlphaFS reports full paths.
    /// </summary>
    internal static string WindowsPath(string localPath)
    {
      return localPath.Replace(System.IO.Path.DirectorySeparatorChar, DirectorySeparatorChar);
    }
  }
}

using Alphaleonis.Win32.Filesystem;
using FileAccess = System.IO.FileAccess;
using FileMode = System.IO.FileMode;
using FileShare = System.IO.FileShare;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using FileSystemInfo = Alphaleonis.Win32.Filesystem.FileSystemInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;
using StringComparer = System.StringComparer;

namespace Core.Windows
{
  /// <summary>
  /// Wraps one entry found at a long path; the entry is looked up once, when the object is built,
  /// so Exists, Folder and Size keep that snapshot even if the disk changes later.
  /// </summary>
  class FileInfoWrapper : IFileInfo
  {
    public FileInfoWrapper(string internalPath)
    {
      _internalPath = internalPath;
      // A file is tried first and a directory second, so a path that names either kind ends up
      // with system info.
      FileSystemInfo info = new Alphaleonis.Win32.Filesystem.FileInfo(internalPath);
      if (!info.Exists)
      {
        info = new DirectoryInfo(internalPath);
      }
      _info = info.Exists ? info.EntryInfo : null;
      if (_info != null)
      {
        // For a UNC entry the prefix is removed from the full path so it can be matched against
        // the end of the long-form internal path.
        var infoPathPart = Path.IsUncPath(_info.FullPath) ? _info.FullPath.Substring(Path.UncPrefix.Length) : _info.FullPath;
        // If the path found on disk does not end the requested path, the entry is treated as
        // missing. Because the comparison is case-sensitive, a request whose case differs from the
        // disk reports Exists as false.
        if (!_internalPath.EndsWith(infoPathPart))
        {
          _info = null;
        }
      }
    }

    public Stream Open(FileMode mode, FileAccess access, FileShare share)
    {
      // Only modes that may create a file check the name. Opening an entry that already exists
      // never runs the name rules.
      if (mode != FileMode.Open)
      {
        WindowsFileSystem.CheckFileNameLegality(_internalPath);
      }
      try
      {
        return File.Open(_internalPath, mode, access, share);
      }
      catch (Exception e)
      {
        // This turns known system codes into FileSystemError. Any other error falls through and
        // the original exception is rethrown.
        WindowsFileSystem.ProcessSystemError(e, _internalPath);
        throw;
      }
    }

    /// <summary>
    /// Creation time in UTC on file system or default value if file does not exist.
    /// This time is always in UTC.
    /// </summary>
    public DateTime CreationTimeUtc
    {
      get
      {
        if (Exists)
        {
          try
          {
            return File.GetCreationTimeUtc(_internalPath);
          }
          catch (Exception e)
          {
            // A date that cannot be read becomes default(DateTime), the same value used for a
            // missing file, so callers cannot tell the two cases apart.
            Log.Main.Debug("Cannot get date for {0}, use default value: {1}", _internalPath, e.ToString());
            return default(DateTime);
          }
        }
        else
        {
          return default(DateTime);
        }
      }

      set
      {
        try
        {
          File.SetCreationTimeUtc(_internalPath, value);
        }
        catch (Exception e)
        {
          // A failed write is only logged. The setter never throws.
          Log.Main.Debug("Cannot set date for {0}, use default value: {1}", _internalPath, e.ToString());
        }
      }
    }


    /// <summary>
    /// Last write time in UTC on file system or default value if file does not exist.
    /// This time is always in UTC.
    /// </summary>
    public DateTime LastWriteTimeUtc
    {
      get
      {
        if (Exists)
        {
          try
          {
            return File.GetLastWriteTimeUtc(_internalPath);
          }
          catch (Exception e)
          {
            Log.Main.Debug("Cannot get date for {0}, use default value: {1}", _internalPath, e.ToString());
            return default(DateTime);
          }
        }
        else
        {
          return default(DateTime);
        }
      }
      set
      {
        try
        {
          File.SetLastWriteTimeUtc(_internalPath, value);
        }
        catch (Exception e)
        {
          Log.Main.Debug("Cannot set date for {0}, use default value: {1}", _internalPath, e.ToString());
        }
      }
    }

    /// <summary>
    /// Check if file exist.
    /// </summary>
    public bool Exists
    {
      get { return _info != null; }
    }

    /// <summary>
    /// Is it a directory?
    /// </summary>
    public bool Folder
    {
      get { return _info != null && _info.IsDirectory; }
    }

    /// <summary>
    /// File path.
    /// </summary>
    public string FullName
    {
      get
      {
        // Drops the long-path prefix and uses forward slashes, the form expected by the layer
        // above.
        return Path.GetRegularPath(_internalPath).Replace('\\', '/');
      }
    }

    /// <summary>
    /// File size.
    /// </summary>
    public long Size
    {
      get
      {
        if (_info != null)
        {
          return _info.FileSize;
        }
        else
        {
          return 0;
        }
      }
    }

    private readonly string _internalPath;
    private readonly FileSystemEntryInfo _info;
  }

  /// <summary>
  /// Every public entry point sanitizes its path into long-path form before any I/O, and maps
  /// system errors through ProcessSystemError.
  /// </summary>
  public class WindowsFileSystem : IVirtualFileSystem
  {
    /// <summary>
    /// Accepts only "C:" or "C:\" style input. Any string longer than three characters is never a
    /// drive.
    /// </summary>
    private static bool IsADrive(string absPath)
    {
      if (absPath.Length < 2 || absPath.Length > 3)
      {
        return false;
      }

      char firstChar = absPath[0];
      if (absPath[1] == ':')
      {
        if ((firstChar >= 'a' && firstChar <= 'z') ||
            (firstChar >= 'A' && firstChar <= 'Z'))
        {
          return absPath.Length == 2 || absPath[2] == Path.DirectorySeparatorChar;
        }
      }

      return false;
    }

    /// <summary>
    /// Easier to work with, fix any problem related to long path handling.
    /// </summary>
    /// <param name="absPath"></param>
    internal static string SanitizePath(string absPath)
    {
      // Required for checking string length
      absPath = absPath.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

      // Trimming has already removed the separator from "C:\", so it is put back; "C:" alone would
      // mean the current directory on that drive.
      if (IsADrive(absPath))
      {
        // Path class does not feel safe with drive itself...
        absPath += Path.DirectorySeparatorChar;
      }

      string sanitizedPath;
      // Examples: "C:\a" becomes "\\?\C:\a" and "\\srv\share" becomes "\\?\UNC\srv\share". A path
      // that already has the long prefix is kept as it is.
      if (Path.IsLongPath(absPath))
      {
        /// Already a long path.
        sanitizedPath = absPath;
      }
      else if (Path.IsUncPath(absPath))
      {
        /// UNC path, convert it to long path.
        sanitizedPath = Path.LongPathUncPrefix + absPath.Substring(Path.UncPrefix.Length);
      }
      else
      {
        /// Normal path, convert it to long path.
        sanitizedPath = Path.LongPathPrefix + absPath;
      }
      return sanitizedPath;
    }

    /// <summary>
    /// Check for legality of name.
    /// </summary>
    internal static void CheckFileNameLegality(string sanitizedPath)
    {
      // Colons in the last segment are refused only on fixed and removable drives; there they
      // would name an alternate data stream.
      DriveInfo info = new DriveInfo(sanitizedPath);
      if (info.DriveType == DriveType.Fixed || info.DriveType == DriveType.Removable)
      {
        string fileNameOnly = sanitizedPath.Substring(sanitizedPath.LastIndexOf('\\') + 1);
        if (fileNameOnly.LastIndexOf(':') >= 0)
        {
          throw new FileSystemError(FileSystemError.ErrorKind.IllegalFileName);
        }
      }
      // Windows silently strips a trailing dot or space from any path segment, so such names are
      // refused to keep the local name equal to the remote one.
      if (sanitizedPath.EndsWith(".") || sanitizedPath.Contains(".\\") ||
        sanitizedPath.EndsWith(" ") || sanitizedPath.Contains(" \\"))
      {
        throw new FileSystemError(FileSystemError.ErrorKind.IllegalFileName);
      }
    }

    /// <summary>
    /// Example: "\\?\C:\dir\name.txt" gives 8.
    /// </summary>
    private static int GetFileNameLength(string path)
    {
      return path.Length - (path.LastIndexOf('\\') + 1);
    }

    /// <summary>
    /// A FileSystemError is already mapped and is left alone. Every other exception is mapped from
    /// the low 16 bits of its HRESULT, then its inner exception is tried. If nothing maps, the
    /// method returns and the caller rethrows the original.
    /// </summary>
    internal static void ProcessSystemError(Exception e, string pathA, string pathB = null)
    {
      if (e is FileSystemError)
      {
        return;
      }
      else if (e is DirectoryNotEmptyException)
      {
        throw new FileSystemError(FileSystemError.ErrorKind.DirectoryNotEmpty);
      }
      else
      {
        // Example: HRESULT 0x80070002 masked with 0xFFFF gives 2, which maps to NotFound.
        ProcessSystemCode(Marshal.GetHRForException(e) & 0xFFFF, pathA, pathB);
      }

      if (e.InnerException != null)
      {
        ProcessSystemError(e.InnerException, pathA, pathB);
      }
    }

    internal static void ProcessSystemCode(int code, string pathA, string pathB = null)
    {
      switch (code)
      {
        case 2:
        case 3:
          /// ERROR_FILE_NOT_FOUND 2L (0x2)
          /// ERROR_PATH_NOT_FOUND 3L (0x3)
          throw new FileSystemError(FileSystemError.ErrorKind.ObjectNotExists);
        case 32:
          /// ERROR_SHARING_VIOLATION (0x20)
          throw new FileSystemError(FileSystemError.ErrorKind.FileInUse);
        case 123:
          /// ERROR_INVALID_NAME 123L (0x7B)
          throw new FileSystemError(Math.Max(GetFileNameLength(pathA ?? string.Empty), GetFileNameLength(pathB ?? string.Empty)) > 255 ? FileSystemError.ErrorKind.TooLongFilName : FileSystemError.ErrorKind.IllegalFileName);
        case 87:
          /// ERROR_INVALID_PARAMETER 87L (0x57)
          /// Seen this error when creating item with bad character in name with long path...
          throw new FileSystemError(FileSystemError.ErrorKind.IllegalFileName);
        case 145:
          /// ERROR_DIR_NOT_EMPTY 145L (0x91)
          throw new FileSystemError(FileSystemError.ErrorKind.DirectoryNotEmpty);
        default:
          return;
      }
    }

    #region IVirtualFileSystem

    /// <summary>
    /// Compare and order of path is different than the default order will use.
    /// Use it if pathes are manipulated by other APIs.
    /// </summary>
    public StringComparer PathComparer
    {
      // Paths are compared without regard to case, as NTFS does.
      get { return StringComparer.InvariantCultureIgnoreCase; }
    }

    /// <summary>
    /// It is required to normalize case for network drive.
    /// </summary>
    public bool NeedsNormalization
    {
      get { return true; }
    }

    /// <summary>
    /// This function will try to get the physical path matching this virtual path.
    /// Physical path has the correct case, can be use to open thing with a non case sensitive
    /// function.
    /// NOTE: No I/O performed but required by Hubic API to fix the CTime depending of case.
    /// <param name="path">Path to match.</param>
    /// </summary>
    public string GetPhysicalPath(string path)
    {
      // The 8.3 round trip makes the system rebuild the path with the case stored on disk. Both
      // calls fail for a path that does not exist, and the method then returns null.
      StringBuilder result = new StringBuilder(255);

      /// Convert path into the DOS short path (8.3).
      NativeMethods.GetShortPathName(path, result, result.Capacity);
      path = result.ToString();

      /// Retrieve path with normalized case.
      uint length = NativeMethods.GetLongPathName(path, result, result.Capacity);

      // On success the return value is the length written. When the buffer is too small it is the
      // size needed, which is larger than what the builder holds.
      if (length > 0 && length <= result.Length)
      {
        /// Success on first try.
        return result.ToString(0, (int)length);
      }
      else if (length > 0)
      {
        /// Need to retry with bigger buffer.
        result = new StringBuilder((int)length);
        length = NativeMethods.GetLongPathName(path, result, result.Capacity);
        if (length > 0 && length <= result.Length)
        {
          return result.ToString(0, (int)length);
        }
      }

      /// This path probably doesn't exist...
      return null;
    }

    /// <summary>
    /// Perform a file system analysis of path to retrieve information.
    /// </summary>
    /// <param name="path">Path to analysis.</param>
    /// <returns></returns>
    public IFileInfo Info(string path)
    {
      path = SanitizePath(path);
      return new FileInfoWrapper(path);
    }

    /// <summary>
    /// Check if the path exist.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public bool Exists(string path)
    {
      if (String.IsNullOrEmpty(path))
      {
        return false;
      }
      path = SanitizePath(path);
      return File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>
    /// Return an enumeration of all file in the directory.
    /// </summary>
    /// <param name="folderPath">Path to list.</param>
    public IEnumerable<IFileInfo> List(string folderPath)
    {
      folderPath = SanitizePath(folderPath);
      // A missing folder gives NotFound before listing starts.
      DirectoryInfo info = new DirectoryInfo(folderPath);
      if (!info.Exists)
      {
        throw new FileSystemError(FileSystemError.ErrorKind.ObjectNotExists);
      }

      try
      {
        // Enumeration is lazy, so errors raised while iterating escape this catch and are not
        // mapped.
        return Directory.EnumerateFileSystemEntries(folderPath).Select(path => new FileInfoWrapper(path));
      }
      catch (Exception e)
      {
        ProcessSystemError(e, folderPath);
        throw;
      }
    }

    /// <summary>
    /// Create a new directory.
    /// </summary>
    /// <param name="path"></param>
    public void Mkdir(string path)
    {
      path = SanitizePath(path);
      try
      {
        /// Check for forbidden name, Directory.CreateDirectory doesn't check it...
        CheckFileNameLegality(path);
        Directory.CreateDirectory(path);
      }
      catch (Exception e)
      {
        ProcessSystemError(e, path);
        throw;
      }
    }

    private void CheckSourceDestination(string sourcePath, string destPath)
    {
      IFileInfo info = Info(sourcePath);
      if (!info.Exists)
      {
        throw new FileSystemError(FileSystemError.ErrorKind.ObjectNotExists);
      }

      // Runs before the destination lookup, so a bad target name is reported even when nothing
      // exists there.
      CheckFileNameLegality(destPath);

      IFileInfo destInfo = Info(destPath);
      // Move and Copy overwrite a file at the destination but refuse a folder.
      if (destInfo.Exists && destInfo.Folder)
      {
        throw new FileSystemError(FileSystemError.ErrorKind.ObjectAlreadyExists);
      }
    }

    /// <summary>
    /// Move a file to a different location and/or name.
    /// </summary>
    public void Move(string sourcePath, string destPath)
    {
      sourcePath = SanitizePath(sourcePath);
      destPath = SanitizePath(destPath);
      try
      {
        CheckSourceDestination(sourcePath, destPath);
        File.Move(sourcePath, destPath, MoveOptions.ReplaceExisting);
      }
      catch (Exception e)
      {
        ProcessSystemError(e, sourcePath, destPath);
        throw;
      }
    }

    /// <summary>
    /// Copy a file to a different location an/or name.
    /// </summary>
    /// <param name="sourcePath"></param>
    /// <param name="destPath"></param>
    public void Copy(string sourcePath, string destPath)
    {
      sourcePath = SanitizePath(sourcePath);
      destPath = SanitizePath(destPath);
      try
      {
        CheckSourceDestination(sourcePath, destPath);
        File.Copy(sourcePath, destPath, true);
      }
      catch (Exception e)
      {
        ProcessSystemError(e, sourcePath, destPath);
        throw;
      }
    }

    private static class NativeMethods
    {
      /// <summary>
      /// MAX_PATH. Longer paths are shortened before being passed to the shell call below.
      /// </summary>
      internal const int PATH_LIMIT = 260;

      #region Filesystem methods

      [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
      internal static extern uint GetLongPathName(
            string ShortPath,
            StringBuilder sb,
            int buffer);
      [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
      internal static extern uint GetShortPathName(
        string longpath, StringBuilder sb, int buffer);

      #endregion

      #region Shell methods

      /// Return Type: int
      ///hwnd: HWND->HWND__*
      ///wFunc: UINT->unsigned int
      ///pFrom: PCZZWSTR->WCHAR*
      ///pTo: PCZZWSTR->WCHAR*
      ///fFlags: FILEOP_FLAGS->unsigned short
      ///fAnyOperationsAborted: BOOL->int
      ///hNameMappings: LPVOID->void*
      ///lpszProgressTitle: PCWSTR->WCHAR*
      [DllImportAttribute("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Unicode)]
      internal static extern int SHFileOperation([InAttribute()] ref SHFILEOPSTRUCT lpFileOp);

      [DllImport("shell32.dll")]
      internal static extern void SHChangeNotify(
          ShellChangeNotificationEvents wEventId,
          ShellChangeNotificationFlags uFlags,
          IntPtr dwItem1,
          IntPtr dwItem2);

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      internal struct SHFILEOPSTRUCT
      {
        public IntPtr hwnd;

        public FileFuncFlags wFunc;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pFrom;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pTo;

        public FILEOP_FLAGS fFlags;

        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;

        public IntPtr hNameMappings;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszProgressTitle;
      }

      internal enum FileFuncFlags : uint
      {
        FO_MOVE = 0x0001,

        FO_COPY = 0x0002,

        FO_DELETE = 0x0003,

        FO_RENAME = 0x0004,
      }

      internal enum ShellChangeNotificationFlags
      {
        SHCNF_IDLIST = 0x0000,

        SHCNF_PATHA = 0x0001,

        SHCNF_PRINTERA = 0x0002,

        SHCNF_DWORD = 0x0003,

        SHCNF_PATHW = 0x0005,

        SHCNF_PRINTERW = 0x0006,

        SHCNF_TYPE = 0x00FF,

        SHCNF_FLUSH = 0x1000,

        SHCNF_FLUSHNOWAIT = 0x2000
      }

      [Flags]
      internal enum FILEOP_FLAGS : ushort
      {
        FOF_MULTIDESTFILES = 0x0001,

        FOF_CONFIRMMOUSE = 0x0002,

        FOF_SILENT = 0x0004,

        FOF_RENAMEONCOLLISION = 0x0008,

        FOF_NOCONFIRMATION = 0x0010,

        FOF_WANTMAPPINGHANDLE = 0x0020,

        FOF_ALLOWUNDO = 0x0040,

        FOF_FILESONLY = 0x0080,

        FOF_SIMPLEPROGRESS = 0x0100,

        FOF_NOCONFIRMMKDIR = 0x0200,

        FOF_NOERRORUI = 0x0400,

        FOF_NOCOPYSECURITYATTRIBS = 0x0800,

        FOF_NORECURSION = 0x1000,

        FOF_NO_CONNECTED_ELEMENTS = 0x2000,

        FOF_WANTNUKEWARNING = 0x4000,

        FOF_NORECURSEREPARSE = 0x8000,
      }

      // Shell Event contants
      [Flags]
      internal enum ShellChangeNotificationEvents : uint
      {
        SHCNE_ALLEVENTS = 0x7FFFFFFF,
        SHCNE_ASSOCCHANGED = 0x08000000,
        SHCNE_ATTRIBUTES = 0x00000800,
        SHCNE_CREATE = 0x00000002,
        SHCNE_DELETE = 0x00000004,
        SHCNE_DISKEVENTS = 0x0002381F,
        SHCNE_DRIVEADD = 0x00000100,
        SHCNE_DRIVEADDGUI = 0x00010000,
        SHCNE_DRIVEREMOVED = 0x00000080,
        SHCNE_EXTENDED_EVENT = 0x04000000,
        SHCNE_FREESPACE = 0x00040000,
        SHCNE_GLOBALEVENTS = 0x0C0581E0,
        SHCNE_INTERRUPT = 0x80000000,
        SHCNE_MEDIAINSERTED = 0x00000020,
        SHCNE_MEDIAREMOVED = 0x00000040,
        SHCNE_RENAMEFOLDER = 0x00020000,
        SHCNE_RENAMEITEM = 0x00000001,
        SHCNE_MKDIR = 0x00000008,
        SHCNE_RMDIR = 0x00000010,
        SHCNE_SERVERDISCONNECT = 0x00004000,
        SHCNE_UPDATEDIR = 0x00001000,
        SHCNE_UPDATEIMAGE = 0x00008000,
        SHCNE_UPDATEITEM = 0x00002000,
        SHCNE_NETSHARE = 0x00000200,
        SHCNE_NETUNSHARE = 0x00000400,
      }
      #endregion
    }

    /// <summary>
    /// Move a file or directory to recycle bin.
    /// </summary>
    /// <param name="path"></param>
    /// <returns>True for successful moved operation.</returns>
    private bool TryMoveToRecycleBin(string path, bool recursive)
    {
      // Non-recursive deletion of a folder that has content is refused up front, because the shell
      // would move the whole tree.
      if (!recursive && Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
      {
        throw new FileSystemError(FileSystemError.ErrorKind.DirectoryNotEmpty);
      }

      /// Retrieve path with read format for API interaction and also
      /// avoid limitation over path length.
      string regularPath = Path.GetRegularPath(path);
      // SHFileOperation does not take long-path prefixes, so over-long paths fall back to the 8.3
      // form.
      if (regularPath.Length > NativeMethods.PATH_LIMIT)
      {
        regularPath = Path.GetShort83Path(regularPath);
      }

      NativeMethods.SHFILEOPSTRUCT fileop = new NativeMethods.SHFILEOPSTRUCT
      {
        hwnd = System.IntPtr.Zero,
        wFunc = NativeMethods.FileFuncFlags.FO_DELETE,
        pFrom = regularPath + '\0' + '\0',
        pTo = null,
        fFlags = NativeMethods.FILEOP_FLAGS.FOF_SILENT | NativeMethods.FILEOP_FLAGS.FOF_NOCONFIRMATION | NativeMethods.FILEOP_FLAGS.FOF_ALLOWUNDO
            | NativeMethods.FILEOP_FLAGS.FOF_NOCONFIRMMKDIR | NativeMethods.FILEOP_FLAGS.FOF_NOERRORUI
      };

      switch (NativeMethods.SHFileOperation(ref fileop))
      {
        case 0:
        // A missing item counts as deleted.
        case 0x2: // ERROR_FILE_NOT_FOUND
        case 0x3: // ERROR_PATH_NOT_FOUND
          return true;
      }

      Log.Main.Warn("Cannot move {0} to recycle bin, try delete it directly.", path);
      // Returning false makes Delete remove the item permanently instead.
      return false;
    }

    /// <summary>
    /// Delete a file or directory.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="recursive"></param>
    /// <param name="useRecycleBin">Not applicable for SSD storage.</param>
    public void Delete(string path, bool recursive, bool useRecycleBin)
    {
      path = SanitizePath(path);
      try
      {
        // The recycle bin is tried first. A permanent delete runs only when it was not asked for
        // or the move failed, and a missing path is silently ignored.
        if (!useRecycleBin || !TryMoveToRecycleBin(path, recursive))
        {
          if (File.Exists(path))
          {
            // The extra argument also removes read-only items.
            File.Delete(path, true);
          }
          else if (Directory.Exists(path))
          {
            Directory.Delete(path, recursive, true);
          }
        }
      }
      catch (Exception e)
      {
        ProcessSystemError(e, path);
        throw;
      }
    }

    /// <summary>
    /// If you need to notify one specific directory.
    /// </summary>
    /// <param name="path">Directory to notify.</param>
    private void NotifyDirectory(string path)
    {
      string filesystemPath = GetPhysicalPath(path);
      if (filesystemPath == null)
      {
        return;
      }

      // Native notification works with backslash...
      filesystemPath = filesystemPath.Replace('/', Path.DirectorySeparatorChar);
      IntPtr pathPtr = Marshal.StringToHGlobalUni(filesystemPath);
      try
      {
        NativeMethods.SHChangeNotify(
            NativeMethods.ShellChangeNotificationEvents.SHCNE_UPDATEDIR,
            NativeMethods.ShellChangeNotificationFlags.SHCNF_PATHW | NativeMethods.ShellChangeNotificationFlags.SHCNF_FLUSHNOWAIT,
            pathPtr,
            IntPtr.Zero);
      }
      finally
      {
        Marshal.FreeHGlobal(pathPtr);
      }
    }

    /// <summary>
    /// If you need to notify file changment or directory updating.
    /// </summary>
    /// <param name="path">Directory or file changing.</param>
    private void NotifyItem(string path)
    {
      string filesystemPath = GetPhysicalPath(path);
      if (filesystemPath == null)
      {
        return;
      }

      // Native notification works with backslash...
      filesystemPath = filesystemPath.Replace('/', Path.DirectorySeparatorChar);
      IntPtr pathPtr = Marshal.StringToHGlobalUni(filesystemPath);
      try
      {
        NativeMethods.SHChangeNotify(
            NativeMethods.ShellChangeNotificationEvents.SHCNE_UPDATEITEM,
            NativeMethods.ShellChangeNotificationFlags.SHCNF_PATHW | NativeMethods.ShellChangeNotificationFlags.SHCNF_FLUSHNOWAIT,
            pathPtr,
            IntPtr.Zero);
      }
      finally
      {
        Marshal.FreeHGlobal(pathPtr);
      }
    }

    /// <summary>
    /// Notifies the item, then each parent in turn, until origin is reached. The comparison is
    /// case-sensitive and expects origin to be an ancestor of path; otherwise it stops only at the
    /// root.
    /// </summary>
    public void Notify(string path, string origin)
    {
      // Native notification works with backslash...
      path = path.Replace('/', Path.DirectorySeparatorChar);
      origin = origin.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

      /// No need to process path and origin through sanitization, it is performed here.
      NotifyItem(path);
      do
      {
        /// Compute parent path.
        int lastSlashPosition = path.LastIndexOf('\\');
        // Example: "C:\a\b" gives "C:\a". A string with no separator, or one ending in a
        // separator, gives empty.
        path = lastSlashPosition == -1 || lastSlashPosition >= path.Length - 1 ? string.Empty : path.Substring(0, lastSlashPosition);

        /// Work-around "==" comparison on interned string... which will will always being true.
        if (string.IsNullOrEmpty(path))
        {
          Log.Main.Warn("Reached root directory for notifying " + path);
          /// Do not notify over root directory.
          return;
        }
        NotifyItem(path);
      }
      while (path != origin);
    }
    #endregion

    /// <summary>
    /// Each run of characters that are invalid in a file name matches as one group.
    /// </summary>
    private static Regex _nameSanitizer = new Regex(string.Format("[{0}]+", Regex.Escape(new string(Path.GetInvalidFileNameChars()))));

    public string SanitizeFileName(string fileName)
    {
      // Example: "a<>b. " becomes "a_b". Trailing dots and spaces are removed because
      // CheckFileNameLegality refuses them.
      return _nameSanitizer.Replace(fileName, "_").TrimEnd(' ', '.');
    }
  }
}

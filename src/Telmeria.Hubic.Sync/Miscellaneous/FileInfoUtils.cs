using Telmeria.Hubic.Interface;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Names are derived from FullName, so backslashes count as separators after normalizing.
    /// </summary>
    internal static class FileInfoUtils
    {
        public static string GetFileName(this IFileInfo info)
        {
            return PathUtils.GetFileName(info.FullName);
        }

        public static string GetFolderName(this IFileInfo info)
        {
            return PathUtils.GetDirectoryName(info.FullName);
        }
    }
}

using Telmeria.Hubic.Interface;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Names are derived from RelativePath with slash-separated path rules.
    /// </summary>
    internal static class StorableObjectUtils
    {
        public static string GetFileName(this IStorableObject obj)
        {
            return PathUtils.GetFileName(obj.RelativePath);
        }

        public static string GetFolderName(this IStorableObject obj)
        {
            return PathUtils.GetDirectoryName(obj.RelativePath);
        }
    }
}

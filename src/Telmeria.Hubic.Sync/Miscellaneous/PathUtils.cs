using System;
using System.Text.RegularExpressions;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public static class PathUtils
    {
        private static readonly Regex _multipleSlash = new Regex(@"//+");

        /// <summary>
        /// "a/b/c.txt" gives "c.txt". A path with no slash is returned whole after normalizing.
        /// </summary>
        public static string GetFileName(this string path)
        {
            path = NormalizedPath(path);
            int idx = path.LastIndexOf('/');
            if (idx != -1 && idx < path.Length - 1)
            {
                return path.Substring(idx + 1);
            }
            return path;
        }

        /// <summary>
        /// "a/b/c" gives "a/b". A path with no slash gives "", and so does "/a".
        /// </summary>
        public static string GetDirectoryName(this string path)
        {
            path = NormalizedPath(path);
            int idx = path.LastIndexOf('/');
            if (idx != -1 && idx < path.Length - 1)
            {
                return path.Substring(0, idx);
            }
            return String.Empty;
        }

        /// <summary>
        /// Does not normalize. "a/b/c" gives ("a/b", "c"), "a/" gives ("a", ""), and "c" gives ("",
        /// "c").
        /// </summary>
        public static Tuple<string, string> SplitLastElement(this string path)
        {
            int idx = path.LastIndexOf('/', path.Length - 1);
            return idx < 0 ? new Tuple<string, string>("", path) : new Tuple<string, string>(path.Substring(0, idx), path.Substring(idx + 1, path.Length - idx - 1));
        }

        /// <summary>
        /// "a" and "b" give "a/b". An empty first part yields the second part normalized.
        /// </summary>
        public static string Combine(this string path1, string path2)
        {
            path1 = NormalizedPath(path1);
            if (path1 != "" && !path1.EndsWith("/"))
                path1 += '/';
            return NormalizedPath(path1 + path2);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            string fileName = GetFileName(path);
            int index = fileName.LastIndexOf('.');
            return index != -1 ? fileName.Substring(0, index) : fileName;
        }

        /// <summary>
        /// Includes the dot and takes only the last one: "x.tar.gz" gives ".gz". ".bashrc" counts
        /// entirely as extension.
        /// </summary>
        public static string GetExtension(string path)
        {
            string fileName = GetFileName(path);
            int index = fileName.LastIndexOf('.');
            return index != -1 ? fileName.Substring(index) : String.Empty;
        }

        /// <summary>
        /// Backslashes become slashes, runs of slashes collapse to one, and trailing slashes are
        /// dropped. A leading double slash is kept for UNC paths: "\\srv\share\" gives
        /// "//srv/share". "/" alone gives "".
        /// </summary>
        public static string NormalizedPath(this string path)
        {
            bool specialStart = path.StartsWith(@"\\") || path.StartsWith("//");
            path = _multipleSlash.Replace(path.Replace('\\', '/'), "/");
            if (specialStart) path = '/' + path;
            return path.TrimEnd(new[] { '/' });
        }

        /// <summary>
        /// Tries the first pattern, then the numbered pattern with counters 1, 2, 3 and so on. The
        /// loop only ends once isAcceptable returns true. The timestamp is taken again on every
        /// try.
        /// </summary>
        public static string FindConflictingName(string conflictKind, string name, bool isDir, Func<string, bool> isAcceptable)
        {
            string ext = "";
            // Directories keep their full name. Files keep their extension after the conflict
            // marker.
            if (!isDir)
            {
                ext = GetExtension(name);
                name = GetFileNameWithoutExtension(name);
            }
            string res = String.Format(Translations.CONFLICT_FIRST_PATT, name, conflictKind, DateTime.Now.ToString(Translations.CONFLICT_DATE_FMT), ext);
            int nbTry = 1;
            while (!isAcceptable(res))
            {
                res = String.Format(Translations.CONFLICT_OTHER_PATT, name, conflictKind, DateTime.Now.ToString(Translations.CONFLICT_DATE_FMT), nbTry, ext);
                ++nbTry;
            }
            return res;
        }

        // This is NOT a generic function. It is relatively specialized to cover the cases we need it to (eg. it doesn't support %UNIEXISTANTVAR%/%UNIEXISTANTVAR%/junk (not good but acceptable yet
        // as we only use it for display purpose))
        public static string SubstituteEnvironmentVars(string input)
        {
            try
            {
                var ph = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var fullPath = new System.IO.FileInfo(input).FullName;
                if (fullPath.StartsWith(ph) && (fullPath.Length == ph.Length || fullPath[ph.Length] == System.IO.Path.DirectorySeparatorChar))
                    fullPath = Combine("%USERPROFILE%", fullPath.Substring(ph.Length));
                return NormalizedPath(fullPath);
            }
            catch (Exception)
            {
                return input;
            }
        }

        /// <summary>
        /// The inverse of SubstituteEnvironmentVars. Returns "" unless the expanded path is an
        /// existing directory or when anything throws.
        /// </summary>
        public static string MatchEnvironmentVars(string input)
        {
            try
            {
                if (input.StartsWith("%USERPROFILE%"))
                    input = Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), input.Substring("%USERPROFILE%".Length));
                return System.IO.Directory.Exists(input) ? NormalizedPath(input) : "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}

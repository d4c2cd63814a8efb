/*
 * Implementations of IChangeFilter, where a match means the change or path is caught by the
 * filter. They include glob filters on relative and local paths, a time-based filter for objects
 * written recently, a set of exact paths, a wrapper that limits another filter to one container,
 * and an OR-composite. Each filter answers for a whole Change and for a bare path, and some always
 * answer false for the bare path.
 */
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public class RelativePathFilter : IChangeFilter
    {
        [JsonConverter(typeof(RegexConverter))]
        public Regex    Filter { get; set; }
        public bool     FolderPattern { get; set; }

        internal static Regex CompileRegexFromGlob(string globPatt)
        {
            RegexOptions opts = 0;
            if (PlatformManager.Instance.FileSystem.PathComparer.Compare("a", "A") == 0)
                opts |= RegexOptions.IgnoreCase;

            return new Regex("^" + Regex.Escape(globPatt)
                                      .Replace("\\*", ".*")
                                      .Replace("\\?", ".") +
                                      "$",
                            opts | RegexOptions.Singleline);
        }
        
        public RelativePathFilter()
        {
            // Used by JSON serializer/deserializer.
        }
        public RelativePathFilter(string globPatt)
        {
            globPatt        = PathUtils.NormalizedPath(globPatt);
            Filter          = CompileRegexFromGlob(globPatt);
            FolderPattern   = globPatt.EndsWith("/*");
        }

        public virtual bool IsMatch(Change c)
        {
            return IsMatch(c.Source.RelativePath);
        }
        public virtual bool IsMatch(string path)
        {
            path = '/' + path;
            if (FolderPattern) path = path + '/';

            return Filter.IsMatch(path);
        }
    }

    public sealed class AbsolutePathFilter : RelativePathFilter
    {
        public AbsolutePathFilter(string globPatt)
            : base(globPatt)
        { }

        public override bool IsMatch(Change c)
        {
            // For DownloadInto, the destination's local path is tested; for any other action, the
            // source's local path is tested. No leading '/' is added here.
            FrozenFile obj = (c.Action == Change.ActionType.DownloadInto) ? c.Destination : c.Source;

            string path = obj.LocalPath;
            if (FolderPattern) path = path + '/';

            return Filter.IsMatch(path);
        }

        public override bool IsMatch(string path)
        {
            return false; // Ignored.
        }
    }

    public sealed class RecentServerWritesFilter : IChangeFilter
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, DateTime> _blacklist = new Dictionary<string, DateTime>(PlatformManager.Instance.FileSystem.PathComparer);
        /// <summary>
        /// A single five-minute window is shared by every instance, for both the upload-age test
        /// and the blacklist expiry.
        /// </summary>
        private static TimeSpan _delay = new TimeSpan(0, 5, 0);

        /// <summary>
        /// HasFlag is true when every bit of c.Action is in this mask, which includes Download,
        /// LocalMkdir, or both.
        /// </summary>
        public const Change.ActionType LOCAL_WRITE = Change.ActionType.Download | Change.ActionType.LocalMkdir;
        public bool IsMatch(Change c)
        {
            bool       result   = false;
            DateTime   now      = DateTime.UtcNow;
            
            if (c.Action == Change.ActionType.LocalDelete)
            {
                // If this object has been recently removed, and we're trying to re-download it off
                // a server that hasn't processed the deletion yet (because of eventual consistency),
                // we end up hitting a 404 NOT FOUND which is bad bad bad.
                // This is currently the best idea I have to fix the problem.
                result
                    = now - c.Source.LastUploadDate < _delay;
            }
            else if ((LOCAL_WRITE).HasFlag(c.Action))
            {
                // If this object has been locally written recently, there's no need to re-write it
                // again, as our most recent version is the local one.
                DateTime lastSync;
                string   fullPath  = c.Source.GetFullPath();

                lock (_gate)
                {
                    if (_blacklist.TryGetValue(fullPath, out lastSync))
                    {
                        // An entry whose expiry has passed is removed on lookup, so the change
                        // passes.
                        if (now < lastSync)
                            result = true;
                        else
                            _blacklist.Remove(fullPath);
                    }
                }
            }

            if (result)
            {
                Log.Main.Debug("Drop {0} on {1}", c.Action, c.Source.GetFullPath());
            }

            return result;
        }

        public bool IsMatch(string path)
        {
            throw new NotImplementedException("IsMatch");
        }
        
        
        public void BlacklistObject(IStorableObject obj)
        {
            lock (_gate)
            {
                // Blacklisting again extends the expiry to five minutes from now. Keys compare
                // with the platform path comparer.
                _blacklist[obj.GetFullPath()] = DateTime.UtcNow + _delay;
            }
        }

        public void FlushBlackList()
        {
            var now = DateTime.UtcNow;
            lock (_gate)
            {
                // ToList takes a snapshot first, because removing from a dictionary while
                // enumerating it throws.
                foreach (var pair in _blacklist.Where(p => p.Value < now).ToList())
                {
                    _blacklist.Remove(pair.Key);
                }
            }
        }
    }

    public sealed class ExactPathFilter : IChangeFilter
    {
        /// <summary>
        /// The default string comparer makes this set case-sensitive, unlike the blacklist in
        /// RecentServerWritesFilter.
        /// </summary>
        readonly ISet<string> _filtered = new HashSet<string>();

        public void Filter(IStorableObject obj)
        {
            _filtered.Add(obj.GetFullPath());
        }
        public void Unfilter(IStorableObject obj)
        {
            _filtered.Remove(obj.GetFullPath());
        }

        public bool IsMatch(Change c)
        {
            // A change matches if either its source or its destination is in the set.
            return _filtered.Contains(c.Source.GetFullPath()) ||
                (c.Destination != null && _filtered.Contains(c.Destination.GetFullPath()));
        }

        public bool IsMatch(string path)
        {
            return false; // Ignored.
        }
    }

    public sealed class SynchronizedDirFilter : IChangeFilter
    {
        readonly string         _containerName;
        public readonly IChangeFilter Filter;

        public SynchronizedDirFilter(string containerName, IChangeFilter filter)
        {
            _containerName  = containerName;
            Filter          = filter;
        }

        public bool IsMatch(Change c)
        {
            // Only the Change overload checks the container; the path overload passes straight to
            // the inner filter.
            return c.Source.IContainer.Name == _containerName && Filter.IsMatch(c);
        }

        public bool IsMatch(string path)
        {
            return Filter.IsMatch(path);
        }
    }

    public sealed class CompositeFilter : IChangeFilter
    {
        /// <summary>
        /// The sequence is kept as given and enumerated on every call. An empty sequence matches
        /// nothing.
        /// </summary>
        public readonly IEnumerable<IChangeFilter> Filters;

        public CompositeFilter(IEnumerable<IChangeFilter> filters)
        {
            Filters = filters;
        }

        public CompositeFilter(params IChangeFilter[] filters)
            : this((IEnumerable<IChangeFilter>)filters)
        {
        }

        public bool IsMatch(Change c)
        {
            return Filters.Any(f => f.IsMatch(c));
        }

        public bool IsMatch(string path)
        {
            return Filters.Any(f => f.IsMatch(path));
        }
    }
}

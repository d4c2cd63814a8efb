using System;
using System.Collections.Generic;
using System.Linq;
using Telmeria.Hubic.Interface;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Ordered by container name, then relative path, both with invariant-culture comparison. Null
    /// sorts first.
    /// </summary>
    internal class PathSet : SortedSet<IStorableObject>
    {
        private sealed class IStorableObjectComparer : IComparer<IStorableObject>
        {
            int IComparer<IStorableObject>.Compare(IStorableObject x, IStorableObject y)
            {
                if (x == null && y == null) return 0;
                if (x == null) return -1;
                if (y == null) return 1;
                int containerComp = StringComparer.InvariantCulture.Compare(x.IContainer.Name, y.IContainer.Name);
                if (containerComp != 0) return containerComp;
                return StringComparer.InvariantCulture.Compare(x.RelativePath, y.RelativePath);
            }
        }

        public PathSet()
            : base(new IStorableObjectComparer())
        {
        }

        /// <summary>
        /// Returns items in the parent's container that sort from "path/" onward, for as long as
        /// their path starts with that prefix. An empty set has a null Max, which the comparer
        /// sorts first, so the result is empty.
        /// </summary>
        public IEnumerable<IStorableObject> PrefixSearch(IStorableObject parent)
        {
            string prefix = parent.RelativePath.TrimEnd('/') + '/';
            // A probe built only to mark the start of the range. Only its container and path take
            // part in the comparison.
            var referenceItem = new StorableObjectDescriptor(parent.IContainer, prefix, parent.Folder, null, -1, "application/octet-stream");
            if (Comparer.Compare(referenceItem, Max) > 0) return Enumerable.Empty<IStorableObject>();
            var items = GetViewBetween(referenceItem, Max);
            return items.TakeWhile(val => val.RelativePath.StartsWith(prefix));
        }

        public IStorableObject FindAncestor(IStorableObject child)
        {

            // The view runs from the smallest item up to the child. Walking it backwards yields
            // the nearest preceding folder whose path plus "/" prefixes the child's path.
            var items = Comparer.Compare(child, Min) < 0 ? (SortedSet<IStorableObject>)this : GetViewBetween(Min, child);
            return items.Reverse().FirstOrDefault(o => o.Folder && o.IContainer.Name == child.IContainer.Name && child.RelativePath.StartsWith(o.RelativePath + '/'));
        }
    }
}

/*
 * Wraps an object's segment records in an immutable list that serves as the object's hash value,
 * with its total size and hash code computed once in the constructor. Serialize puts a layout
 * marker before the segment bytes. Equality compares the segments in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeria.EvriLix.Swift;

namespace Telmeria.EvriLix.Swift
{
    class SwiftObjectSegments : Telmeria.Hubic.Interface.IHash
    {
        public SwiftObjectSegments(params SwiftSegmentHash[] segments)
            : this((IEnumerable<SwiftSegmentHash>)segments)
        {
        }

        public SwiftObjectSegments(IEnumerable<SwiftSegmentHash> segments)
        {
            Segments = new System.Collections.ObjectModel.ReadOnlyCollection<SwiftSegmentHash>(segments.ToList());
            unchecked
            {
                // The hash code starts at 391 plus the count and folds in each segment in order as
                // res * 23 + hash, with overflow wrapping; an empty list gives 391.
                int res = 391 + Segments.Count;
                foreach (var s in Segments)
                    res = res * 23 + s.GetHashCode();
                _hashCode = res;
            }
            _size = Segments.Sum(s => s.Length);
        }

        public readonly System.Collections.ObjectModel.ReadOnlyCollection<SwiftSegmentHash> Segments;
        private readonly int _hashCode;
        private readonly Int64 _size;
        public Int64 Size { get { return _size; } }

        // Segment information serialization
        public byte[] Serialize()
        {
            // The marker is 1 when the first segment is a BackupSegmentHash, which tells which of
            // the two record layouts follows, and 0 otherwise, including when there are no
            // segments.
            byte type = Segments.Count > 0 && Segments[0] is BackupSegmentHash ? (byte)1 : (byte)0;
            return new byte[] { type }.Concat(Segments.SelectMany(s => s.Serialize())).ToArray();
        }

        // Segment information equality test
        public override bool Equals(object obj)
        {
            return obj is SwiftObjectSegments && InternalEqual(this, (SwiftObjectSegments)obj);
        }

        private static bool InternalEqual(SwiftObjectSegments a, SwiftObjectSegments b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null || a.Segments.Count != b.Segments.Count)
                return false;
            for (int i = 0; i < a.Segments.Count; ++i)
                if (!a.Segments[i].Equals(b.Segments[i]))
                    return false;
            return true;
        }

        // Segment information hash code calculation
        public override int GetHashCode()
        {
            return _hashCode;
        }
    }
}

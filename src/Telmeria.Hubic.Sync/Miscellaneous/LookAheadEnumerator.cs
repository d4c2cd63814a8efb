using System.Collections;
using System.Collections.Generic;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Wraps an enumerator so the element after Current can be inspected. The wrapped enumerator
    /// runs one step ahead of this one.
    /// </summary>
    public sealed class LookAheadEnumerator<T> : IEnumerator<T>
    {
        private readonly IEnumerator<T> _actual;
        private T _previous;

        public bool HasNext { get; private set; }

        /// <summary>
        /// Priming here consumes the first element at construction time. For [1,2]: after
        /// construction HasNext is true and Next is 1. One MoveNext gives Current 1 and Next 2, and
        /// a second gives Current 2 with HasNext false.
        /// </summary>
        public LookAheadEnumerator(IEnumerator<T> actual)
        {
            _actual = actual;
            _previous = default(T);
            HasNext = _actual.MoveNext();
        }

        public T Current { get { return _previous; } }

        /// <summary>
        /// Meaningful only while HasNext is true.
        /// </summary>
        public T Next { get { return _actual.Current; } }

        object IEnumerator.Current { get { return _previous; } }

        public bool MoveNext()
        {
            if (!HasNext) return false;
            _previous = _actual.Current;
            HasNext = _actual.MoveNext();
            return true;
        }

        /// <summary>
        /// The wrapped enumerator has already moved ahead, so there is no state to rewind to.
        /// </summary>
        public void Reset()
        {
            throw new System.NotSupportedException();
        }

        public void Dispose()
        {
            _actual.Dispose();
        }
    }

    public static class LookAheadEnumeratorExtensions
    {
        public static LookAheadEnumerator<T> GetLookAheadEnumerator<T>(this IEnumerable<T> enumerable)
        {
            return new LookAheadEnumerator<T>(enumerable.GetEnumerator());
        }
    }
}

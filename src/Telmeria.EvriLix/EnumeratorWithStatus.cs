using System;
using System.Collections;
using System.Collections.Generic;

namespace Telmeria.EvriLix
{
    /// <summary>
    /// An enumerator wrapper that enables to detect if any item has been
    /// enumerated.
    /// </summary>
    /// <typeparam name="T">The enumerated objects type.</typeparam>
    internal class EnumeratorWithStatus<T> : IEnumerator<T>
    {
        /// <summary>
        /// Every member delegates to this enumerator, and Dispose disposes it, so the wrapper owns
        /// it once built.
        /// </summary>
        private readonly IEnumerator<T> _wrapped;

        /// <summary>
        /// Gets a value indicating whether <see cref="Current"/> property has
        /// a value. 
        /// </summary>
        /// <remarks>
        /// The value is set after the enumerator has moved to its first
        /// entry.
        /// </remarks>
        public bool HasCurrent { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumeratorWithStatus`1" /> class.
        /// </summary>
        /// <param name="wrapped">The wrapped enumerator.</param>
        public EnumeratorWithStatus(IEnumerator<T> wrapped)
        {
            // The wrapped enumerator is used as given; a null argument is not caught here and
            // fails on the first member call.
            _wrapped = wrapped;
            // Starts false because a fresh enumerator sits before its first element, so an empty
            // sequence leaves it false.
            HasCurrent = false;
        }

        #region IEnumerator Members

        /// <summary>
        /// Gets the element in the collection at the current position of the
        /// wrapped enumerator.
        /// </summary>
        /// <returns>
        /// The element in the collection at the current position of the
        /// enumerator.
        /// </returns>
        /// <exception cref="T:System.InvalidOperationException">
        /// The wrapped enumerator is
        /// positioned before the first element of the collection or after the
        /// last element.
        /// </exception>
        public T Current { get { return _wrapped.Current; } }

        /// <summary>
        /// Gets the element in the collection at the current position of the 
        /// wrapped enumerator.
        /// </summary>
        /// <returns>
        /// The element in the collection at the current position of the
        /// enumerator.
        /// </returns>
        /// <exception cref="T:System.InvalidOperationException">
        /// The enumerator is
        /// positioned before the first element of the collection or after the
        /// last element.
        /// </exception>
        object IEnumerator.Current { get { return _wrapped.Current; } }

        /// <summary>
        /// Sets the wrapped enumerator to its initial position, which is
        /// before the first element in the collection.
        /// </summary>
        /// <exception cref="T:System.InvalidOperationException">
        /// The wrapped
        /// collection was modified after the enumerator was created.
        /// </exception>
        public void Reset() { _wrapped.Reset(); }

        #endregion


        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose() { _wrapped.Dispose(); }

        #endregion


        #region IEnumerator Members

        /// <summary>
        /// Advances the wrapped enumerator to the next element of the
        /// collection and updates the <see cref="HasCurrent"/> property.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the wrapped enumerator was successfully
        /// advanced to the next element; <see langword="false"/> if the
        /// enumerator has passed the end of the collection.
        /// </returns>
        /// <exception cref="T:System.InvalidOperationException">
        /// The wrapped collection was modified after the enumerator was
        /// created.
        /// </exception>
        public bool MoveNext()
        {
            // HasCurrent mirrors the last MoveNext result, so it turns false again once the
            // wrapped enumerator passes the end; after a full walk it no longer shows that any
            // item was seen.
            HasCurrent = _wrapped.MoveNext();
            return HasCurrent;
        }

        #endregion
    }
}

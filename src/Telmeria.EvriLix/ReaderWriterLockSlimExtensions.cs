using System;
using System.Threading;

namespace Telmeria.EvriLix
{
    /// <summary>
    /// using (rwlock.Read()) / using (rwlock.Write()): the lock is held until the returned object
    /// is disposed.
    /// </summary>
    internal static class ReaderWriterLockSlimExtensions
    {
        public static IDisposable Read(this ReaderWriterLockSlim rwlock)
        {
            rwlock.EnterReadLock();
            return new Releaser(rwlock.ExitReadLock);
        }

        public static IDisposable Write(this ReaderWriterLockSlim rwlock)
        {
            rwlock.EnterWriteLock();
            return new Releaser(rwlock.ExitWriteLock);
        }

        private sealed class Releaser : IDisposable
        {
            private Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                var r = Interlocked.Exchange(ref _release, null);
                if (r != null)
                    r();
            }
        }
    }
}

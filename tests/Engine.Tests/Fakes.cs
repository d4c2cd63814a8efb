/*
 * Builders shared by the engine tests. F creates files, folders and changes with fixed defaults:
 * the Sync container, hash text "h", size 10 and one UTC date. FakeHash gives those files a
 * content identity that compares by its text alone.
 */
using System;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync;

namespace Engine.Tests
{
    // Smallest IHash: equal when the text is equal.
    sealed class FakeHash : IHash
    {
        readonly string _value;
        public FakeHash(string value) { _value = value; }
        /// <summary>
        /// Size is always 0, whatever the text.
        /// </summary>
        public long Size { get { return 0; } }
        /// <summary>
        /// Equal only to another FakeHash with the same text, which matches GetHashCode using the
        /// same text.
        /// </summary>
        public override bool Equals(object other) { var h = other as FakeHash; return h != null && h._value == _value; }
        public override int GetHashCode() { return _value.GetHashCode(); }
        public byte[] Serialize() { return System.Text.Encoding.UTF8.GetBytes(_value); }
    }

    static class F
    {
        public static readonly FrozenLocalContainer Sync = new FrozenLocalContainer("default", "/tmp/sync/", ContainerKind.Synchronization);
        public static readonly FrozenLocalContainer Backup = new FrozenLocalContainer("HubiC-DeskBackup_b", "/tmp/b/", ContainerKind.DesktopBackup);
        public static readonly DateTime Date = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        public static FrozenFile File(string path, string hash = "h", long size = 10, FrozenLocalContainer c = null)
        {
            // Passing null as the hash gives a file with no hash at all.
            return new FrozenFile(path, c ?? Sync, hash == null ? null : new FakeHash(hash), size, false, null, Date);
        }

        public static FrozenFile Dir(string path, FrozenLocalContainer c = null)
        {
            // Folders carry no hash and a size of 0.
            return new FrozenFile(path, c ?? Sync, null, 0, true, null, Date);
        }

        public static Change Ch(Change.ActionType a, FrozenFile src, FrozenFile dst = null, bool prio = false)
        {
            return new Change(a, src, dst, false, 0, prio);
        }
    }
}

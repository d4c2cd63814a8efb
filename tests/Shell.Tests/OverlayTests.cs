/*
 * Checks the four overlay handlers end to end: an IpcServer hosts a StatusTable as the app, each
 * handler's IsMemberOf is asked about a path, and the answers for each path are compared as one
 * array. A second test checks how the first handler writes its icon path into a buffer the caller
 * supplies. A third checks that with no server running, the proxy returns null and no handler
 * claims the item.
 */
using IPC = Telmeria.Hubic.Sync.IPC;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Telmeria.Hubic.Sync.ShellExtension;
using Xunit;

namespace Shell.Tests
{
    public class OverlayTests
    {
        const int S_OK = 0, S_FALSE = 1;

        /// <summary>
        /// The order fixes the meaning of each slot in Answers and in the expected arrays: sync,
        /// published, unsync, backup root.
        /// </summary>
        static readonly IShellIconOverlayIdentifier[] Handlers =
        {
            new HubicSyncItemOverlayHandler(), new HubicPublishedItemOverlayHandler(),
            new HubicUnsyncItemOverlayHandler(), new HubicBackupRootOverlayHandler()
        };

        static int[] Answers(string path)
        {
            var res = new int[Handlers.Length];
            for (int i = 0; i < Handlers.Length; i++)
                res[i] = Handlers[i].IsMemberOf(path, 0);
            return res;
        }

        [Fact]
        public void EachHandlerShowsItsOverlayFromTheAppStatus()
        {
            var app = new StatusTable();
            app.Items["C:/sync/a.txt"] = Tuple.Create(IPC.SyncStatus.Synchronized, IPC.BackupStatus.NoStatus, false);
            app.Items["C:/sync/pub.txt"] = Tuple.Create(IPC.SyncStatus.Synchronized, IPC.BackupStatus.NoStatus, true);
            app.Items["C:/sync/new.txt"] = Tuple.Create(IPC.SyncStatus.Unsynchronized, IPC.BackupStatus.NoStatus, false);
            // pub.txt is both Synchronized and published, yet only the published handler answers
            // S_OK for it, so the sync overlay gives way to the published one.
            app.Items["C:/docs"] = Tuple.Create(IPC.SyncStatus.NoStatus, IPC.BackupStatus.IsBackupRoot, false);
            // Disposing unregisters the channel, so no server outlives this test and the port name
            // is free for the next IpcServer.
            using (new IpcServer(app))
            {
                // Explorer passes Windows paths; the handlers ask the app with forward slashes.
                Assert.Equal(new[] { S_OK, S_FALSE, S_FALSE, S_FALSE }, Answers(@"C:\sync\a.txt"));
                Assert.Equal(new[] { S_FALSE, S_OK, S_FALSE, S_FALSE }, Answers(@"C:\sync\pub.txt"));
                Assert.Equal(new[] { S_FALSE, S_FALSE, S_OK, S_FALSE }, Answers(@"C:\sync\new.txt"));
                Assert.Equal(new[] { S_FALSE, S_FALSE, S_FALSE, S_OK }, Answers(@"C:\docs"));
            }
        }

        [Fact]
        public void OverlayIconPathFitsABufferCountedInCharacters()
        {
            var expected = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(HubicSyncItemOverlayHandler).Assembly.Location), "sync.ico");
            // Two bytes per UTF-16 character plus the terminator: a 40-character path needs 82
            // bytes.
            var buffer = Marshal.AllocHGlobal((expected.Length + 1) * 2);
            try
            {
                int index;
                uint flags;
                // The size argument counts characters, not bytes, and includes the terminator.
                Assert.Equal(S_OK, Handlers[0].GetOverlayInfo(buffer, expected.Length + 1, out index, out flags));
                Assert.Equal(expected, Marshal.PtrToStringUni(buffer));
                Assert.Equal(1u, flags);
                // A buffer one character short leaves no room for the terminator; any result other
                // than S_OK passes.
                Assert.NotEqual(S_OK, Handlers[0].GetOverlayInfo(buffer, expected.Length, out index, out flags));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void NoOverlayWhenTheAppIsUnreachable()
        {
            // No IpcServer is alive in this test, so the proxy has to yield null rather than
            // throw.
            Assert.Null(ShellExtensionIPCProxy.Instance.GetItemStatus("C:/sync/b.txt"));
            Assert.Equal(new[] { S_FALSE, S_FALSE, S_FALSE, S_FALSE }, Answers(@"C:\sync\b.txt"));
        }
    }

    /// <summary>
    /// The app side for the overlay tests: answers GetItemStatus from a table of paths.
    /// </summary>
    class StatusTable : IPC.IShellExtensionIPC
    {
        public readonly Dictionary<string, Tuple<IPC.SyncStatus, IPC.BackupStatus, bool>> Items = new Dictionary<string, Tuple<IPC.SyncStatus, IPC.BackupStatus, bool>>();

        public void GetItemStatus(string absolutePath, out int status, out int backupStatus, out bool published, out bool canBePublished)
        {
            // A path that is not in the table throws KeyNotFoundException here instead of
            // producing a status.
            var item = Items[absolutePath];
            status = (int)item.Item1;
            backupStatus = (int)item.Item2;
            published = item.Item3;
            // canBePublished is always true; the table has no column for it.
            canBePublished = true;
        }

        public void Publish(string absolutePath) { throw new NotSupportedException(); }
        public void Unpublish(string absolutePath) { throw new NotSupportedException(); }
        public string GetPublishUrl(string absolutePath) { throw new NotSupportedException(); }
        public Tuple<long, DateTime>[] GetOlderVersions(string absolutePath) { throw new NotSupportedException(); }
        public void DownloadOlderVersion(long versionId) { throw new NotSupportedException(); }
        public void CreateBackup(string absolutePath) { throw new NotSupportedException(); }
        public void IncrementBackup(string absolutePath) { throw new NotSupportedException(); }
    }
}

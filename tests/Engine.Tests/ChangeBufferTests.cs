/*
 * Tests ChangeBuffer's scheduling through its public calls. Put queues a change, GetNextChange
 * hands out the next one that is ready and matches an action mask, and FinishChange reports
 * success or failure, which unblocks or drops the changes that wait on it. FlushPending releases
 * changes that Put holds back. The cases cover folder and child ordering for creation and
 * deletion, failure spreading to dependents and the kinds published on BufferModifications,
 * merging a copy with a delete, priority and size ordering, Put blocking at capacity, and
 * SlotCollection handing out and taking back slots. Each test builds its own buffer, so no state
 * is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.AI;
using Telmeria.Hubic.Sync.Miscellaneous;
using Xunit;
using A = Telmeria.Hubic.Sync.Change.ActionType;

namespace Engine.Tests
{
    public class ChangeBufferTests
    {
        /// <summary>
        /// The mask passed whenever a test accepts a change of any action type.
        /// </summary>
        const A All = A.AnyChangeMask;

        [Theory]
        [InlineData(A.RemoteMkdir, A.Upload)]
        [InlineData(A.LocalMkdir, A.Download)]
        public void FolderIsCreatedBeforeItsContent(A mkdir, A transfer)
        {
            var buf = new ChangeBuffer(100, false);
            var dir = F.Ch(mkdir, F.Dir("a"));
            var file = F.Ch(transfer, F.File("a/f"));
            buf.Put(dir);
            buf.Put(file);

            // The file waits on its folder's mkdir, and the mkdir does not match this mask, so
            // nothing matching the transfer type is ready yet.
            Assert.Null(buf.GetNextChange(transfer));
            Assert.Same(dir, buf.GetNextChange(All));
            // While the mkdir is handed out but not finished, its child stays blocked, so the
            // buffer has nothing else to give.
            Assert.Null(buf.GetNextChange(All));
            // Success on the folder is what releases the file below it.
            buf.FinishChange(dir, true);
            Assert.Same(file, buf.GetNextChange(All));
        }

        [Theory]
        [InlineData(A.RemoteDelete)]
        [InlineData(A.LocalDelete)]
        public void FolderIsDeletedAfterItsChildrenAndOnlyOnceFlushed(A delete)
        {
            var buf = new ChangeBuffer(100, false);
            var dir = F.Ch(delete, F.Dir("a"));
            var child = F.Ch(delete, F.File("a/f"));
            buf.Put(dir);
            buf.Put(child);

            // Both deletes are queued, yet nothing comes out before FlushPending.
            Assert.Null(buf.GetNextChange(All));
            buf.FlushPending();
            // After the flush the child is handed out first, and the folder's delete waits until
            // the child has finished.
            Assert.Same(child, buf.GetNextChange(All));
            Assert.Null(buf.GetNextChange(All));
            buf.FinishChange(child, true);
            Assert.Same(dir, buf.GetNextChange(All));
        }

        [Fact]
        public void FailureFailsDependentsAndEmitsFinishingKinds()
        {
            var buf = new ChangeBuffer(100, false);
            var kinds = new List<Tuple<ChangeGraph.ChangeKind, Change>>();
            // Records every (kind, change) pair the buffer publishes, in order.
            buf.BufferModifications.Subscribe(kinds.Add);
            var dir = F.Ch(A.RemoteMkdir, F.Dir("a"));
            var file = F.Ch(A.Upload, F.File("a/f"));
            var other = F.Ch(A.Upload, F.File("b"));
            buf.Put(dir);
            buf.Put(file);
            buf.Put(other);

            Assert.Same(dir, buf.GetNextChange(A.RemoteMkdir));
            // false reports a failure; the upload into "a" depends on this mkdir.
            buf.FinishChange(dir, false);
            // The dependent upload of a/f is never handed out; only the unrelated upload of b
            // runs.
            Assert.Same(other, buf.GetNextChange(All));
            buf.FinishChange(other, true);

            // Nothing is left: the mkdir failed, its dependent was removed with it, and b
            // finished.
            Assert.Equal(0, buf.Count);
            Assert.Null(buf.GetNextChange(All));
            // With Added and Doing filtered out, the mkdir must have exactly one other event, and
            // it is Failed.
            Assert.Equal(ChangeGraph.ChangeKind.Failed, kinds.Single(k => k.Item2 == dir && k.Item1 != ChangeGraph.ChangeKind.Added && k.Item1 != ChangeGraph.ChangeKind.Doing).Item1);
            // The dependent file gets RemovedFailed, not Failed, because it never ran.
            Assert.Equal(ChangeGraph.ChangeKind.RemovedFailed, kinds.Single(k => k.Item2 == file && k.Item1 != ChangeGraph.ChangeKind.Added).Item1);
            // The last event is b's Done, published after the failure events.
            Assert.Equal(ChangeGraph.ChangeKind.Done, kinds.Last().Item1);
        }

        [Fact]
        public void ACopyFromAFileWhoseUploadFailedIsStillQueued()
        {
            var buf = new ChangeBuffer(100, false);
            var upload = F.Ch(A.Upload, F.File("x"));
            buf.Put(upload);
            Assert.Same(upload, buf.GetNextChange(All));
            // The upload of x fails, so the remote side never received it.
            buf.FinishChange(upload, false);

            var copy = F.Ch(A.RemoteCopy, F.File("x"), F.File("y"));
            buf.Put(copy);
            // The copy comes out only after FlushPending; the earlier failure on its source does
            // not drop it.
            buf.FlushPending();
            Assert.Same(copy, buf.GetNextChange(All));
        }

        [Fact]
        public void PrioritaryFirstThenSmallestAndLargeSlotsTakeTheBiggest()
        {
            var buf = new ChangeBuffer(100, false);
            var big = F.Ch(A.Upload, F.File("big", size: 1000));
            var small = F.Ch(A.Upload, F.File("small", size: 1));
            // The prioritized change targets the root folder, the empty path.
            var tag = F.Ch(A.SetSyncTag, F.Dir(""), prio: true);
            buf.Put(big);
            buf.Put(small);
            buf.Put(tag);

            // With true as the second argument, the call takes the biggest matching upload (1000
            // bytes) ahead of both the prioritized tag and the 1-byte file.
            Assert.Same(big, buf.GetNextChange(A.Upload, true));
            Assert.Same(tag, buf.GetNextChange(All));
            // A plain call takes the prioritized tag first, then the smallest remaining upload.
            Assert.Same(small, buf.GetNextChange(All));
        }

        [Theory]
        [InlineData(ContainerKind.Synchronization, new[] { A.RemoteRename })]
        [InlineData(ContainerKind.DesktopBackup, new[] { A.RemoteCopy, A.RemoteDelete })]
        public void CopyAndDeleteOfOneSourceMergeIntoARenameInSyncFolders(ContainerKind kind, A[] expected)
        {
            var c = new FrozenLocalContainer("c", "/tmp/c/", kind);
            var buf = new ChangeBuffer(100, false);
            // Copying x to y, then deleting x in the same container, is the pattern the buffer may
            // fold into a rename.
            buf.Put(F.Ch(A.RemoteCopy, F.File("x", c: c), F.File("y", c: c)));
            buf.Put(F.Ch(A.RemoteDelete, F.File("x", c: c)));
            buf.FlushPending();

            var actions = new List<A>();
            Change ch;
            while ((ch = buf.GetNextChange(All)) != null)
                actions.Add(ch.Action);
            // Both lists are sorted before comparing, so only the set of actions counts, not the
            // order they came out.
            Assert.Equal(expected.OrderBy(a => a), actions.OrderBy(a => a));
        }

        [Fact]
        public void CapacityBlocksProducersUntilAChangeFinishes()
        {
            // The existing comment gives the slot count for a capacity of 3.
            var buf = new ChangeBuffer(3, false); // two throttled slots
            var a = F.Ch(A.Upload, F.File("a"));
            buf.Put(a);
            Assert.Same(a, buf.GetNextChange(All));
            // A change equal to one that is running is discarded, so it takes up no capacity.
            buf.Put(F.Ch(A.Upload, F.File("a"))); // duplicate of a running change: dropped, no slot given back
            buf.Put(F.Ch(A.Upload, F.File("b")));

            var third = Task.Run(() => buf.Put(F.Ch(A.Upload, F.File("c"))));
            // The third Put is still blocked after 300 ms, because the capacity is used up while a
            // runs.
            Assert.False(third.Wait(300));
            buf.FinishChange(a, true);
            // Finishing a frees capacity, so the blocked Put returns.
            Assert.True(third.Wait(5000));
            // b and c remain: a finished and the duplicate was dropped.
            Assert.Equal(2, buf.Count);
        }

        [Fact]
        public void SlotsAreLimitedAndGivenBack()
        {
            var slots = new SlotCollection(3, 1);
            // Three slots are taken, so a fourth request gets null.
            var taken = Enumerable.Range(0, 3).Select(_ => slots.TakeSlot()).ToList();
            Assert.Null(slots.TakeSlot());
            // Exactly one of the three slots carries the LargeOpSlot flag.
            Assert.Single(taken, t => t.Item1.HasFlag(SlotCollection.SlotAttributes.LargeOpSlot));
            // Disposing the handle in Item2 gives that slot back, so the next TakeSlot succeeds.
            taken[1].Item2.Dispose();
            Assert.NotNull(slots.TakeSlot());
        }
    }
}

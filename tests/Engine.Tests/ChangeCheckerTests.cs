/*
 * Table tests for the two deciders that turn the states of one path into a change.
 * SyncChangeChecker.CheckChange compares the local, database and remote states and returns the
 * change to make, or null when they agree; BackupChangeChecker.CheckChange compares only local and
 * remote. Each row built with F is an object array whose last item is the expected action, and
 * xUnit's MemberData passes each row to the matching theory. Content identity comes from the hash
 * text given to F.File, with "h" as the default.
 */
using System.Collections.Generic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.AI;
using Xunit;
using A = Telmeria.Hubic.Sync.Change.ActionType;

namespace Engine.Tests
{
    public class ChangeCheckerTests
    {
        public static IEnumerable<object[]> SyncCases()
        {
            // local, database, remote => expected action (null: nothing to do)
            yield return new object[] { F.File("f"), null, null, A.Upload };
            yield return new object[] { F.Dir("d"), null, null, A.RemoteMkdir };
            // Local still matches the database but remote is gone, so the remote deletion is
            // replayed locally.
            yield return new object[] { F.File("f", "old"), F.File("f", "old"), null, A.LocalDelete };
            // Local changed since the database record while remote is gone, so the local content
            // is uploaded, not deleted.
            yield return new object[] { F.File("f", "new"), F.File("f", "old"), null, A.Upload };
            // Local is gone and remote is unchanged since the database, so the deletion goes to
            // the remote side.
            yield return new object[] { null, F.File("f", "old"), F.File("f", "old"), A.RemoteDelete };
            // Local is gone but remote changed since the database, so the remote content comes
            // back down.
            yield return new object[] { null, F.File("f", "old"), F.File("f", "new"), A.Download };
            yield return new object[] { F.File("f"), F.File("f"), F.File("f"), null };
            // Only the local side differs from the database, so it is an upload.
            yield return new object[] { F.File("f", "new"), F.File("f", "old"), F.File("f", "old"), A.Upload };
            yield return new object[] { F.File("f", "old"), F.File("f", "old"), F.File("f", "new"), A.Download };
            // Both sides differ from the database and from each other, which is a conflict.
            yield return new object[] { F.File("f", "mine"), F.File("f", "old"), F.File("f", "theirs"), A.ChangeConflict };
            // With no database record, different contents on both sides cannot be ordered, so this
            // is also a conflict.
            yield return new object[] { F.File("f", "mine"), null, F.File("f", "theirs"), A.ChangeConflict };
            // A folder on one side and a file on the other is a conflict even where the database
            // agrees with local.
            yield return new object[] { F.Dir("f"), F.Dir("f"), F.File("f"), A.ChangeConflict };
            yield return new object[] { F.Dir("d"), F.Dir("d"), F.Dir("d"), null };
            // A name written with a combining accent after the letter asks for LocalNormalize, not
            // Upload.
            yield return new object[] { F.File("e\u0301"), null, null, A.LocalNormalize };
        }

        [Theory]
        [MemberData(nameof(SyncCases))]
        public void SyncChangeFromLocalDatabaseAndRemote(FrozenFile local, FrozenFile db, FrozenFile remote, A? expected)
        {
            // The ?. turns a null change into a null action, so rows that expect nothing compare
            // with null.
            Assert.Equal(expected, SyncChangeChecker.CheckChange(local, db, remote)?.Action);
        }

        public static IEnumerable<object[]> BackupCases()
        {
            // local, remote => expected action; the database plays no part
            yield return new object[] { F.File("f", c: F.Backup), null, A.Upload };
            yield return new object[] { F.Dir("d", F.Backup), null, A.RemoteMkdir };
            // Same hash on both sides means nothing to back up.
            yield return new object[] { F.File("f", "a", c: F.Backup), F.File("f", "a", c: F.Backup), null };
            yield return new object[] { F.File("f", "b", c: F.Backup), F.File("f", "a", c: F.Backup), A.Upload };
            // A remote folder where a local file stands gives a plain Upload here, not a conflict
            // as in sync.
            yield return new object[] { F.File("f", c: F.Backup), F.Dir("f", F.Backup), A.Upload };
            yield return new object[] { F.Dir("d", F.Backup), F.Dir("d", F.Backup), null };
        }

        [Theory]
        [MemberData(nameof(BackupCases))]
        public void BackupChangeFromLocalAndRemote(FrozenFile local, FrozenFile remote, A? expected)
        {
            var change = BackupChangeChecker.CheckChange(local, remote);
            Assert.Equal(expected, change?.Action);
            // The change keeps the very local instance it was given as its Source.
            if (change != null)
                Assert.Same(local, change.Source);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using Tests.Shared;
using Xunit;
using File = System.IO.File;

namespace Backup.Tests
{
    /// <summary>
    /// The program as it starts (Tests.Shared.ProgramFixture, with the debug log), HOME
    /// /tmp/telmeria-backup-tests, signed in from the start.
    /// </summary>
    public sealed class Program : ProgramFixture
    {
        public Program() : base("telmeria-backup-tests", LogLevel.DEBUG)
        {
            Assert.True(SignIn());
        }

        protected override void BeforeStart()
        {
            // Backup segments are 64 KiB here instead of 4 MiB (and large objects start there).
            Type constants = typeof(Telmeria.EvriLix.HubicAccountHandler).Assembly.GetType("Telmeria.EvriLix.Swift.SwiftConstants");
            foreach (string field in new[] { "DEFAULT_SEGMENT_SIZE", "MIN_BACKUP_SEGMENT_SIZE" })
                constants.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 64L * 1024);
        }

        public string Meta(string container, string key)
        {
            WebHeaderCollection h;
            Http("HEAD", container, out h);
            return h["X-Container-Meta-" + key];
        }

        /// <summary>The names in a container (the account's containers for null).</summary>
        public string[] Names(string container = null)
        {
            WebHeaderCollection h;
            return (Http("GET", container ?? "", out h) ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class BackupJobsTests : IClassFixture<Program>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly Program _p;
        private Model M { get { return _p.Model; } }

        public BackupJobsTests(Program program)
        {
            _p = program;
        }

        /// <summary>A folder of HOME holding the given path/content pairs.</summary>
        private static string Folder(string name, params string[] files)
        {
            string dir = Path.Combine(Program.Home, name);
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, files[i])));
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
            }
            return dir;
        }

        /// <summary>The create-backup dialog: CreateBackup, then the first run is queued.</summary>
        private BackupDir Create(string name, BackupFrequency frequency, int versionsKept, BackupDeletedFilesHandling deleted, string dir)
        {
            BackupDir b = M.PathController.CreateBackup(name, dir, frequency, versionsKept, deleted, None);
            Run(b, () => M.QueueSynchronization(b.File));
            return b;
        }

        /// <summary>Starts a run and waits until it is done (LastBackup set again, InProgress cleared).</summary>
        private static void Run(BackupDir b, Action start)
        {
            DateTime since = DateTime.UtcNow;
            start();
            Program.WaitFor(() => b.LastBackup > since && !b.InProgress, "backup run of " + b.Name);
        }

        /// <summary>The `update name` command (App.UpdateBackup).</summary>
        private void Update(string name)
        {
            var backup = (BackupDir)M.PathController.GetContainerByName("HubiC-DeskBackup_" + name);
            if (!backup.Owned)
                throw new RootPathController.SynchronizationDirNotFoundException(backup.Name);
            M.QueueSynchronization(backup.File);
            M.TriggerSynchronization();
        }

        [Fact]
        public void Job1_CreateBackup()
        {
            string dir = Folder("job1", "a.txt", "one", "d/b.txt", "bee");
            BackupDir b = Create("job1", BackupFrequency.Daily, 3, BackupDeletedFilesHandling.Keep, dir);
            const string c = "HubiC-DeskBackup_job1";
            Assert.Same(b, M.PathController.BackupDirs.Single(x => x.DisplayName == "job1"));
            Assert.True(b.Owned);
            Assert.Equal(GlobalOptions.Instance.OrganizationUuid, _p.Meta(c, "Hubic-DeskBackup-DeviceID"));
            Assert.Equal(dir + "/", _p.Meta(c, "Hubic-DeskBackup-Path"));
            Assert.Equal("Daily", _p.Meta(c, "Hubic-DeskBackup-Frequency"));
            Assert.Equal("3", _p.Meta(c, "Hubic-DeskBackup-VersionsKept"));
            Assert.Equal("Keep", _p.Meta(c, "Hubic-DeskBackup-DeleteHandling"));
            Assert.Equal(b.LastBackup.Value.ToString("o"), _p.Meta(c, "Hubic-DeskBackup-LastBackupDate"));
            Assert.Null(_p.Meta(c, "Hubic-DeskBackup-StartDate"));
            Assert.Equal("one", _p.Get(c, "a.txt"));
            Assert.Equal("bee", _p.Get(c, "d/b.txt"));
        }

        [Fact]
        public void Job2_RunAgain_ChangesDeletionsSchedule()
        {
            var big = new byte[200 * 1024];
            new Random(2).NextBytes(big);
            string dir = Folder("job2", "keep.txt", "k", "gone.txt", "g");
            File.WriteAllBytes(Path.Combine(dir, "big.bin"), big);
            BackupDir b = Create("job2", BackupFrequency.Never, -1, BackupDeletedFilesHandling.Keep, dir);
            const string c = "HubiC-DeskBackup_job2";
            int segments = _p.Names(c + "_segments").Length;
            Assert.Equal(4, segments);

            big[big.Length - 1] ^= 1;
            File.WriteAllBytes(Path.Combine(dir, "big.bin"), big);
            File.WriteAllText(Path.Combine(dir, "keep.txt"), "k2");
            File.Delete(Path.Combine(dir, "gone.txt"));
            // The preferences choose daily, then hourly, for a backup last run two hours ago: the
            // scheduler runs it now, and the last choice reaches the metadata.
            Run(b, () =>
            {
                b.LastBackup = DateTime.UtcNow.AddHours(-2);
                b.Frequency = BackupFrequency.Daily;
                b.Frequency = BackupFrequency.Hourly;
            });
            Assert.Equal(segments + 1, _p.Names(c + "_segments").Length);
            Assert.Equal(big, _p.Read(c, "big.bin"));
            Assert.Equal("k2", _p.Get(c, "keep.txt"));
            Assert.Equal("g", _p.Get(c, "gone.txt"));
            Assert.Equal(b.LastBackup.Value.ToString("o"), _p.Meta(c, "Hubic-DeskBackup-LastBackupDate"));
            Program.WaitFor(() => _p.Meta(c, "Hubic-DeskBackup-Frequency") == "Hourly", "frequency metadata");
            string next = "Next backup of " + c + " at " + b.LastBackup.Value.AddHours(1).ToLocalTime();
            Program.WaitFor(() => ReadLog().Contains(next), next);

            b.DeletedFileHandling = BackupDeletedFilesHandling.Delete;
            Run(b, () => Update("job2"));
            Assert.DoesNotContain(M.CurrentAccount.List(b.File, None, true), o => o.RelativePath == "gone.txt");
            Program.WaitFor(() => _p.Meta(c, "Hubic-DeskBackup-DeleteHandling") == "Delete", "deleted-files metadata");
        }

        [Fact]
        public void Job2_AFileThatGrows_KeepsWithinTheSegmentLimit()
        {
            // Four segments at most a large object here.
            FieldInfo max = typeof(Telmeria.EvriLix.HubicAccountHandler).Assembly.GetType("Telmeria.EvriLix.Swift.SwiftConstants").GetField("MAX_SEGMENTS_PER_SLO", BindingFlags.NonPublic | BindingFlags.Static);
            object limit = max.GetValue(null);
            max.SetValue(null, 4);
            try
            {
                // Backed up whole at 300000 bytes, then grown just past four times that.
                var data = new byte[4 * 300000 + 1];
                new Random(8).NextBytes(data);
                string dir = Folder("job2-grows", "small.txt", "s");
                File.WriteAllBytes(Path.Combine(dir, "grows.bin"), data.Take(300000).ToArray());
                BackupDir b = Create("job2-grows", BackupFrequency.Never, -1, BackupDeletedFilesHandling.Keep, dir);
                File.WriteAllBytes(Path.Combine(dir, "grows.bin"), data);
                Run(b, () => Update("job2-grows"));
                Assert.Equal(data, _p.Read("HubiC-DeskBackup_job2-grows", "grows.bin"));
                Assert.InRange(_p.Names("HubiC-DeskBackup_job2-grows_segments").Length, 0, 4);
            }
            finally
            {
                max.SetValue(null, limit);
            }
        }

        private string ReadLog()
        {
            using (var log = new FileStream(_p.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(log).ReadToEnd();
        }

        [Fact]
        public void Job3_OlderVersions_DownloadAndTrim()
        {
            string dir = Folder("job3", "v.txt", "v1");
            BackupDir b = Create("job3", BackupFrequency.Never, 3, BackupDeletedFilesHandling.Keep, dir);
            foreach (string content in new[] { "v2", "v3" })
            {
                Thread.Sleep(1100);
                Folder("job3", "v.txt", content);
                Run(b, () => Update("job3"));
            }
            // What Model does three minutes after a run.
            M.PathController.QueueBackupVersionIndexation(b);
            // As CommonIPC.GetOlderVersions finds them from the file's path.
            string relative = M.PathController.GetFrozenFiles(Path.Combine(dir, "v.txt")).Single(f => f.Container.Kind == ContainerKind.DesktopBackup).RelativePath;
            Program.WaitFor(() => b.GetOldVersions(relative).Count() == 2, "two older versions");
            var versions = b.GetOldVersions(relative).ToList();
            string target = Path.Combine(Program.Home, "v1-restored.txt");
            M.DownloadOlderVersion(versions[1].Freeze(), target);
            Program.WaitFor(() => File.Exists(target) && File.ReadAllText(target) == "v1", "older version downloaded");

            b.VersionsKept = 1;
            Program.WaitFor(() => b.GetOldVersions(relative).Count() == 1, "versions trimmed");
            Assert.Equal(versions[0].ValidFrom, b.GetOldVersions(relative).Single().ValidFrom);
            Assert.Equal("1", _p.Meta("HubiC-DeskBackup_job3", "Hubic-DeskBackup-VersionsKept"));
            Program.WaitFor(() => _p.Names("HubiC-DeskBackup_job3_versions").Length == 1, "old version purged");
        }

        [Fact]
        public void Job4_Restore_Attach()
        {
            string dir = Folder("job4", "r.txt", "restore me", "sub/s.txt", "nested");
            BackupDir b = Create("job4", BackupFrequency.Never, 3, BackupDeletedFilesHandling.Keep, dir);
            string target = Folder("job4-restored");
            Directory.CreateDirectory(target);
            M.DownloadBackup(b, target.NormalizedPath());
            Program.WaitFor(() => File.Exists(Path.Combine(target, "sub/s.txt")) && File.ReadAllText(Path.Combine(target, "sub/s.txt")) == "nested", "restored");
            Assert.Equal("restore me", File.ReadAllText(Path.Combine(target, "r.txt")));

            // Another computer's backup, as its client left it.
            WebHeaderCollection h;
            const string c = "HubiC-DeskBackup_other";
            _p.Http("PUT", c, out h, "", null, "X-Container-Meta-Hubic-DeskBackup-DeviceID", Guid.NewGuid().ToString(),
                "X-Container-Meta-Hubic-DeskBackup-Path", "C:/Users/other/Documents/", "X-Container-Meta-Hubic-DeskBackup-Frequency", "Daily");
            _p.Http("PUT", c + "/theirs.txt", out h, "from the other computer");
            M.TriggerResyncContainers();
            Program.WaitFor(() => M.PathController.BackupDirs.Any(x => x.Name == c), "other backup listed");
            var other = (BackupDir)M.PathController.GetContainerByName(c);
            Assert.False(other.Owned);

            string mine = Folder("job4-attached", "mine.txt", "from this computer");
            M.PathController.AttachBackupToCurrentComputer(other, mine, None);
            Assert.True(other.Owned);
            Assert.Equal(GlobalOptions.Instance.OrganizationUuid, _p.Meta(c, "Hubic-DeskBackup-DeviceID"));
            Assert.Equal(mine, _p.Meta(c, "Hubic-DeskBackup-Path"));
            Run(other, () => Update("other"));
            Assert.Equal("from this computer", _p.Get(c, "mine.txt"));
            Assert.Equal("from the other computer", _p.Get(c, "theirs.txt"));
        }

        [Fact]
        public void Job5_Delete_RefusedWhileBusy_QueuedWhilePaused_NameReusable()
        {
            string dir = Folder("job5", "x.txt", "x");
            BackupDir b = Create("job5", BackupFrequency.Daily, 3, BackupDeletedFilesHandling.Keep, dir);
            const string c = "HubiC-DeskBackup_job5";
            // A change of the folder not yet backed up, as the watcher marks it.
            var pending = M.PathController.GetFrozenFiles(Path.Combine(dir, "x.txt")).Single();
            M.DirtyObjects.MarkAsDirty(pending);
            Assert.Throws<InvalidOperationException>(() => M.DeleteBackup(b));
            M.DirtyObjects.ClearStatus(pending);

            M.StateManager.IsPaused = true;
            M.DeleteBackup(b);
            Assert.DoesNotContain(b, M.PathController.BackupDirs);
            Assert.Contains(c, _p.Names());
            M.StateManager.IsPaused = false;
            Program.WaitFor(() => !_p.Names().Any(n => n.StartsWith(c)), "containers deleted");
            // Its row went too: a new backup can take the name, and runs; so again without a pause.
            b = Create("job5", BackupFrequency.Daily, 3, BackupDeletedFilesHandling.Keep, dir);
            Assert.NotNull(b.Id);
            M.DeleteBackup(b);
            Program.WaitFor(() => !_p.Names().Any(n => n.StartsWith(c)), "containers deleted while running");
            Assert.NotNull(Create("job5", BackupFrequency.Daily, 3, BackupDeletedFilesHandling.Keep, dir).Id);
        }

        [Fact]
        public void Job6_UpdateCommandErrors()
        {
            Assert.Throws<RootPathController.SynchronizationDirNotFoundException>(() => Update("no such backup"));
            Assert.Throws<RootPathController.SynchronizationDirNotFoundException>(() => Update("default"));
            Assert.Throws<InvalidCastException>(() => (BackupDir)M.PathController.GetContainerByName("default"));

            // Another computer's backup, not attached here: left as it was.
            WebHeaderCollection h;
            _p.Http("PUT", "HubiC-DeskBackup_job6", out h, "", null, "X-Container-Meta-Hubic-DeskBackup-DeviceID", Guid.NewGuid().ToString());
            M.TriggerResyncContainers();
            Program.WaitFor(() => M.PathController.BackupDirs.Any(x => x.Name == "HubiC-DeskBackup_job6"), "other backup listed");
            Assert.Throws<RootPathController.SynchronizationDirNotFoundException>(() => Update("job6"));
            Assert.False(((BackupDir)M.PathController.GetContainerByName("HubiC-DeskBackup_job6")).InProgress);
        }

        [Fact]
        public void Job7_CreateBackupUnderANameInUseIsRefused()
        {
            string first = Folder("job7", "a.txt", "first");
            BackupDir b = Create("job7", BackupFrequency.Daily, 3, BackupDeletedFilesHandling.Keep, first);
            string second = Folder(Path.Combine("disk", "job7"), "z.txt", "second");
            var e = Assert.Throws<StorageError>(() => M.PathController.CreateBackup("job7", second, BackupFrequency.Daily, 3, BackupDeletedFilesHandling.Keep, None));
            Assert.Equal(StorageError.ErrorKind.AlreadyExists, e.Kind);
            Assert.Equal(first + "/", _p.Meta("HubiC-DeskBackup_job7", "Hubic-DeskBackup-Path"));
            Assert.Null(_p.Get("HubiC-DeskBackup_job7", "z.txt"));
            Assert.Same(b, M.PathController.BackupDirs.Single(x => x.DisplayName == "job7"));
            Run(b, () => Update("job7"));
        }
    }
}

/*
 * End-to-end tests of the sync program: a Program fixture starts it under a scratch HOME, next to
 * a server it can also inspect directly. Each test drives the program through real files, remote
 * calls and option changes, then waits for the expected local or remote state. All tests share one
 * Program instance, so sign-in, pause, filters and speed limits carry over from one test to the
 * next, and several tests set the options they changed back before returning. A loopback port held
 * for the fixture's lifetime keeps two runs from using the scratch HOME at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Registry = Microsoft.Win32.Registry;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Utility;
using Tests.Shared;
using Xunit;
using File = System.IO.File;

namespace Sync.Tests
{
    /// <summary>
    /// The program as it starts (Tests.Shared.ProgramFixture), HOME /tmp/telmeria-sync-tests; one run
    /// at a time owns it.
    /// </summary>
    public sealed class Program : ProgramFixture
    {
        /// <summary>
        /// Used only as a lock between processes: binding this fixed loopback port fails with
        /// SocketException while another run holds it.
        /// </summary>
        private readonly TcpListener _lock = new TcpListener(IPAddress.Loopback, 47613);

        public Program() : base("telmeria-sync-tests", LogLevel.INFO)
        {
        }

        /// <summary>
        /// Retries the bind once a second; once ten minutes have passed, the exception filter turns
        /// false and the SocketException escapes, failing the fixture.
        /// </summary>
        protected override void BeforeStart()
        {
            // One run at a time owns the scratch HOME: this port stays bound until the run ends.
            for (var end = DateTime.UtcNow.AddMinutes(10); ; Thread.Sleep(1000))
            {
                try { _lock.Start(); break; }
                catch (SocketException) when (DateTime.UtcNow < end) { }
            }
        }

        /// <summary>An object of the "default" container as another client reads it; null when absent.</summary>
        public string Remote(string name)
        {
            return Get("default", name);
        }

        public bool RemoteExists(string name)
        {
            // Asks the server's store directly about the object of the account at Program.Email;
            // the tests use it for folder paths and for checks that something is absent.
            return Server.Store.Exists(Server.Accounts.FindUser(Email).Id, "default", name, true);
        }

        public override void Dispose()
        {
            // The program shuts down before the port is released, so a waiting run cannot start
            // against a HOME that is still in use.
            base.Dispose();
            _lock.Stop();
        }
    }

    [TestCaseOrderer("Tests.Shared.ByName", "Sync.Tests")]
    public class SyncJobsTests : IClassFixture<Program>
    {
        private readonly Program _p;
        private Model M { get { return _p.Model; } }

        public SyncJobsTests(Program program)
        {
            // The engine's tasks must not post back to the test runner's context.
            SynchronizationContext.SetSynchronizationContext(null);
            _p = program;
        }

        private string Local(string relative)
        {
            // Folder ends with '/', as Job1 checks, so Local("job2/a.txt") yields the hubiC folder
            // under the user profile followed by job2/a.txt.
            return Path.Combine(_p.Folder, relative);
        }

        [Fact]
        public void Job1_SignIn_Reconnect_WrongPassword_Disconnect()
        {
            // Messages raised during the failed login are collected; disposing the subscription
            // stops the collection before the assertions run.
            var messages = new List<CoreMessage>();
            using (M.Messages.Subscribe(messages.Add))
                Assert.False(M.NewLogin(new Identifiers(Program.Email, Program.Secure("wrong")), false).Result);
            Assert.Contains(messages, m => m.Level == CoreMessage.eLevel.Error && m.Message == "The e-mail address or the password is wrong.");

            // With the right password, the account becomes valid, the engine goes Idle and the
            // default folder is hubiC/ under the user profile.
            Assert.True(_p.SignIn());
            Assert.Equal(StateManager.State.Idle, M.StateManager.CurrentState);
            Assert.True(M.HasValidAccount);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "hubiC/"), _p.Folder);
            // A fresh Option reads the stored settings, so this proves the token was saved and not
            // only held in memory.
            using (var stored = new Telmeria.Hubic.Sync.Option.Option())
                Assert.Equal(M.Option.AuthToken, stored.AuthToken);

            // Login takes no credentials here, so it relies on the session that SignIn set up.
            Assert.True(M.Login().Result);
            Assert.True(M.IsLogged);

            // Disconnect both drops the connection and erases the stored token.
            M.Disconnect();
            Assert.False(M.IsConnected);
            using (var stored = new Telmeria.Hubic.Sync.Option.Option())
                Assert.Null(stored.AuthToken);
        }

        [Fact]
        public void Job2_LocalChangesReachTheCloud()
        {
            // Job1 ends disconnected, so every later test signs in again when needed.
            _p.EnsureSignedIn();
            Directory.CreateDirectory(Local("job2/d"));
            File.WriteAllText(Local("job2/a.txt"), "one");
            File.WriteAllText(Local("job2/d/b.txt"), "bee");
            Program.WaitFor(() => _p.Remote("job2/a.txt") == "one" && _p.Remote("job2/d/b.txt") == "bee", "created");
            File.WriteAllText(Local("job2/a.txt"), "two");
            Program.WaitFor(() => _p.Remote("job2/a.txt") == "two", "changed");
            File.Move(Local("job2/d/b.txt"), Local("job2/d/c.txt"));
            // A rename must show up on the server as the new name with the same content, with the
            // old name gone.
            Program.WaitFor(() => _p.Remote("job2/d/c.txt") == "bee" && !_p.RemoteExists("job2/d/b.txt"), "file renamed");
            Directory.Move(Local("job2/d"), Local("job2/e"));
            // For a folder rename, the remote folder job2/d itself must be gone, not only emptied.
            Program.WaitFor(() => _p.Remote("job2/e/c.txt") == "bee" && !_p.RemoteExists("job2/d"), "folder renamed");
            File.Delete(Local("job2/a.txt"));
            Directory.Delete(Local("job2/e"), true);
            // The recursive delete of job2/e must remove the remote folder too.
            Program.WaitFor(() => !_p.RemoteExists("job2/a.txt") && !_p.RemoteExists("job2/e"), "deleted");
        }

        [Fact]
        public void Job2_MovedAndCopiedFilesKeepTheirDatabaseRows()
        {
            _p.EnsureSignedIn();
            var dir = M.PathController.GetSynchronizedDirByName("default");
            Directory.CreateDirectory(Local("job2b"));
            File.WriteAllText(Local("job2b/big.bin"), new string('x', 200 * 1024)); // moves and copies are found above 128 KiB
            // Waiting for Idle as well lets the upload pass finish before the file is moved.
            Program.WaitFor(() => _p.RemoteExists("job2b/big.bin") && M.StateManager.CurrentState == StateManager.State.Idle, "uploaded");
            File.Move(Local("job2b/big.bin"), Local("job2b/moved.bin"));
            Program.WaitFor(() => _p.RemoteExists("job2b/moved.bin") && !_p.RemoteExists("job2b/big.bin"), "moved");
            Program.WaitFor(() => M.StateManager.CurrentState == StateManager.State.Idle, "idle after the move");
            // The row followed the file: none is left under the old name, and one exists under the
            // new name.
            Assert.Null(dir.GetFile("job2b/big.bin"));
            Assert.NotNull(dir.GetFile("job2b/moved.bin"));
            File.Copy(Local("job2b/moved.bin"), Local("job2b/copy.bin"));
            Program.WaitFor(() => _p.RemoteExists("job2b/copy.bin"), "copied");
            Program.WaitFor(() => M.StateManager.CurrentState == StateManager.State.Idle, "idle after the copy");
            // A copy adds a row for copy.bin and leaves the source's row in place.
            Assert.NotNull(dir.GetFile("job2b/copy.bin"));
            Assert.NotNull(dir.GetFile("job2b/moved.bin"));
        }

        [Fact]
        public void Job3_CloudChangesReachTheFolder()
        {
            _p.EnsureSignedIn();
            // An empty body with the application/directory content type creates the folder object
            // job3 on the server, as another client would.
            _p.RemoteCall("PUT", "job3", "", "application/directory");
            _p.RemoteCall("PUT", "job3/other.txt", "from another client");
            // Cloud-side changes are picked up once SynchronizeNow asks the engine for a pass.
            M.SynchronizeNow();
            Program.WaitFor(() => File.Exists(Local("job3/other.txt")) && File.ReadAllText(Local("job3/other.txt")) == "from another client", "downloaded");
            _p.RemoteCall("DELETE", "job3/other.txt");
            M.SynchronizeNow();
            Program.WaitFor(() => !File.Exists(Local("job3/other.txt")), "deleted locally");
        }

        [Fact]
        public void Job4_ConflictKeepsBothCopies()
        {
            _p.EnsureSignedIn();
            Directory.CreateDirectory(Local("job4"));
            File.WriteAllText(Local("job4/c.txt"), "base");
            Program.WaitFor(() => _p.Remote("job4/c.txt") == "base", "uploaded");
            // Pausing lets the local edit and the remote edit both happen before the engine sees
            // either, which forces a conflict on resume.
            M.StateManager.IsPaused = true;
            File.WriteAllText(Local("job4/c.txt"), "local edit");
            _p.RemoteCall("PUT", "job4/c.txt", "remote edit");
            M.StateManager.IsPaused = false;
            M.SynchronizeNow();
            Program.WaitFor(() => Directory.GetFiles(Local("job4")).Length == 2, "both copies");
            // Only the contents are checked, in sorted order, so the names chosen for the two
            // copies do not matter.
            Assert.Equal(new[] { "local edit", "remote edit" }, Directory.GetFiles(Local("job4")).Select(File.ReadAllText).OrderBy(s => s));
        }

        [Fact]
        public void Job5_SelectiveSyncAndSystemFiles()
        {
            _p.EnsureSignedIn();
            var dir = M.PathController.GetSynchronizedDirByName("default");
            Directory.CreateDirectory(Local("job5"));
            File.WriteAllText(Local("job5/excluded.txt"), "a sibling");
            Program.WaitFor(() => _p.Remote("job5/excluded.txt") == "a sibling" && dir.GetFile("job5/excluded.txt") != null, "sibling synced");
            // Excluding job5/excluded must not touch job5/excluded.txt, whose path starts with the
            // same characters; the row check below shows that the sibling survives.
            dir.ChangeFilters(new[] { "job5/excluded" });
            dir.Save();
            Assert.NotNull(dir.GetFile("job5/excluded.txt"));
            Directory.CreateDirectory(Local("job5/excluded"));
            File.WriteAllText(Local("job5/excluded/local.txt"), "stays here");
            // The assertions below expect Thumbs.db never to reach the server.
            File.WriteAllText(Local("job5/Thumbs.db"), "thumbnails");
            _p.RemoteCall("PUT", "job5/excluded/remote.txt", "stays there");
            File.WriteAllText(Local("job5/kept.txt"), "synced");
            M.SynchronizeNow();
            // The kept file's upload shows that the pass ran; the absences checked after Idle
            // could not be waited for on their own.
            Program.WaitFor(() => _p.Remote("job5/kept.txt") == "synced", "kept file uploaded");
            Program.WaitFor(() => M.StateManager.CurrentState == StateManager.State.Idle, "idle");
            Assert.False(_p.RemoteExists("job5/excluded/local.txt"));
            Assert.False(_p.RemoteExists("job5/Thumbs.db"));
            Assert.False(File.Exists(Local("job5/excluded/remote.txt")));
            // An empty filter list restores full sync for the tests that follow on the shared
            // fixture.
            dir.ChangeFilters(new string[0]);
            dir.Save();
        }

        [Fact]
        public void Job6_PauseResumeAndSpeedLimits()
        {
            _p.EnsureSignedIn();
            // Pausing changes the state at once and is also saved in the stored options.
            M.StateManager.IsPaused = true;
            Assert.Equal(StateManager.State.Paused, M.StateManager.CurrentState);
            using (var stored = new Telmeria.Hubic.Sync.Option.Option())
                Assert.True(stored.IsPaused);
            Directory.CreateDirectory(Local("job6"));
            File.WriteAllText(Local("job6/p.txt"), "paused");
            // A fixed three-second window during which nothing may be uploaded while paused.
            Thread.Sleep(3000);
            Assert.False(_p.RemoteExists("job6/p.txt"));
            M.StateManager.IsPaused = false;
            Program.WaitFor(() => _p.Remote("job6/p.txt") == "paused", "uploaded after resume");

            // The limits pass unchanged to the account: 65536 for upload and 131072 for download.
            GlobalOptions.Instance.UploadSpeedLimit = 64 * 1024;
            GlobalOptions.Instance.DownloadSpeedLimit = 128 * 1024;
            Assert.Equal(64 * 1024, M.CurrentAccount.UploadBandwidth);
            Assert.Equal(128 * 1024, M.CurrentAccount.DownloadBandwidth);
            GlobalOptions.Instance.UploadSpeedLimit = GlobalOptions.Instance.DownloadSpeedLimit = 0;
        }

        [Fact]
        public void Job7_QuotaCarriesTheServersUsage()
        {
            _p.EnsureSignedIn();
            Program.WaitFor(() => M.StateManager.CurrentState == StateManager.State.Idle, "idle");
            QuotaEventArgs quota = null;
            EventHandler<QuotaEventArgs> handler = (s, e) => quota = e;
            M.QuotaEvent += handler;
            // A fresh Login raises QuotaEvent; the handler keeps the latest arguments and is
            // removed afterwards.
            Assert.True(M.Login().Result);
            Program.WaitFor(() => quota != null, "quota event");
            M.QuotaEvent -= handler;
            Assert.Equal(QuotaEventArgs.AccountType.Limited, quota.Account);
            // Used must equal what the server's store counts for this user, and Total must equal
            // the server's account quota.
            Assert.Equal(_p.Server.Store.BytesUsed(_p.Server.Accounts.FindUser(Program.Email).Id), quota.Used);
            Assert.Equal(_p.Server.Accounts.Quota, quota.Total);
        }

        [Fact]
        public void Job8_LaunchOnStartupAndApplicationLog()
        {
            _p.EnsureSignedIn();
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            GlobalOptions.Instance.LaunchOnStartup = true;
            // With the option on, the HKCU Run key holds a value named hubiC that points at the
            // executable; turning the option off removes the value.
            using (var key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal(System.Windows.Forms.Application.ExecutablePath, key.GetValue("hubiC"));
            GlobalOptions.Instance.LaunchOnStartup = false;
            using (var key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(key.GetValue("hubiC"));
            // FileShare.ReadWrite allows the log to be opened while the program still has it open
            // for writing.
            using (var log = new FileStream(_p.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                Assert.Contains("Initializing Windows specific components", new StreamReader(log).ReadToEnd());
            // A bare file name is a file in the current folder.
            new FileLogger("bare.log").Dispose();
            File.Delete("bare.log");
        }

        [Fact]
        public void Job9_AnotherFolderGetsTheCloudFiles()
        {
            _p.EnsureSignedIn();
            Directory.CreateDirectory(Local("job9"));
            File.WriteAllText(Local("job9/f.txt"), "kept");
            var dir = M.PathController.GetSynchronizedDirByName("default");
            Program.WaitFor(() => _p.Remote("job9/f.txt") == "kept" && dir.GetFile("job9/f.txt") != null, "synced");
            Program.WaitFor(() => M.StateManager.CurrentState == StateManager.State.Idle, "idle");
            // Paused, the preferences get a new folder typed with its trailing '/'.
            M.StateManager.IsPaused = true;
            // The folder is created first under HOME, so the program switches to an existing,
            // empty folder.
            dir.LocalPath = Directory.CreateDirectory(Path.Combine(Program.Home, "other")).FullName + "/";
            dir.Save();
            M.StateManager.IsPaused = false;
            Program.WaitFor(() => File.Exists(Local("job9/f.txt")) && File.ReadAllText(Local("job9/f.txt")) == "kept", "downloaded into the new folder");
            // The switch downloads into the new folder and leaves the cloud copy untouched.
            Assert.Equal("kept", _p.Remote("job9/f.txt"));
        }
    }
}

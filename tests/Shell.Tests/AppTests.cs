/*
 * End-to-end tests of the channel the shell extension uses. The App fixture starts the program
 * once, with an IPC server that serves AppSide, and IClassFixture shares it across all of
 * AppTests. ByName runs the tests in the order of their names, so A runs before anyone signs in
 * and the later tests reuse one session; tests that change filters set them back before they end.
 * Calls go either through ShellExtensionIPCProxy, as the extension makes them, or straight to
 * AppSide.Ipc. ViewThread lets a test run callbacks that were posted to a view on the test's own
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Telmeria.API.Hubic;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Interface.Constant;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.ShellExtension;
using Telmeria.Hubic.Sync.ViewModel;
using Telmeria.Hubic.Sync.ViewModel.SelectiveSync;
using Telmeria.Utility;
using Tests.Shared;
using Xunit;
using File = System.IO.File;
using IPC = Telmeria.Hubic.Sync.IPC;

namespace Shell.Tests
{
    /// <summary>
    /// The program as it starts (Tests.Shared.ProgramFixture), HOME /tmp/telmeria-shell-tests, with
    /// the app's IPC server on the channel the extension calls.
    /// </summary>
    public sealed class App : ProgramFixture
    {
        public readonly AppSide Side = new AppSide();
        readonly IpcServer _ipc;

        public App() : base("telmeria-shell-tests", LogLevel.INFO)
        {
            // The base constructor has already started the program when the IPC server is created.
            _ipc = new IpcServer(Side);
        }

        public override void Dispose()
        {
            // The IPC server closes before the model and the server are disposed.
            _ipc.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// The app's side of the channel, as the WPF program's ShellExtensionIPC forwards it to
    /// CommonIPC; the save dialog of DownloadOlderVersion is replaced by a fixed target.
    /// </summary>
    public sealed class AppSide : IPC.IShellExtensionIPC
    {
        public readonly CommonIPC Ipc = new CommonIPC();
        /// <summary>
        /// Set by a test before it asks for an older version to be downloaded.
        /// </summary>
        public string DownloadTarget;

        public void GetItemStatus(string absolutePath, out int status, out int backupStatus, out bool published, out bool canBePublished)
        {
            // Splits CommonIPC's status result into the out parameters the channel interface
            // declares.
            var ret = Ipc.GetItemStatus(absolutePath);
            status = (int)ret.Status;
            backupStatus = (int)ret.BackupStatus;
            published = ret.IsPublished;
            canBePublished = ret.CanBePublished;
        }

        public Tuple<long, DateTime>[] GetOlderVersions(string absolutePath) { return Ipc.GetOlderVersions(absolutePath); }

        public void DownloadOlderVersion(long versionId)
        {
            var version = Ipc.GetOlderVersionDescriptor(versionId);
            // An id that no longer names a version is ignored, and nothing is downloaded.
            if (version != null)
                Model.Instance.DownloadOlderVersion(version.Item2, DownloadTarget);
        }

        public void Publish(string absolutePath) { Ipc.Publish(absolutePath); }
        public void Unpublish(string absolutePath) { Ipc.Unpublish(absolutePath); }
        public string GetPublishUrl(string absolutePath) { return Ipc.GetPublishUrl(absolutePath); }
        /// <summary>
        /// Not available here, because it needs a WPF dialog.
        /// </summary>
        public void CreateBackup(string absolutePath) { throw new NotSupportedException("a WPF dialog"); }
        public void IncrementBackup(string absolutePath) { Ipc.IncrementBackup(absolutePath); }
    }

    /// <summary>A view's thread: what is posted to it runs when the test calls Run.</summary>
    sealed class ViewThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();

        /// <summary>
        /// Posts are queued instead of run, and wait until the test calls Run.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { _posted.Add(() => d(state)); }

        public void Run(int count)
        {
            // Each pass takes one queued callback, waiting up to 90 seconds, and the loop's step
            // runs it on the calling thread; Run(2) therefore takes and runs exactly two
            // callbacks.
            for (Action posted; count-- > 0; posted())
                if (!_posted.TryTake(out posted, TimeSpan.FromSeconds(90)))
                    throw new TimeoutException("posted to the view");
        }
    }

    /// <summary>
    /// The tests depend on running in name order.
    /// </summary>
    [TestCaseOrderer("Tests.Shared.ByName", "Shell.Tests")]
    public class AppTests : IClassFixture<App>
    {
        readonly App _app;
        Model M { get { return _app.Model; } }
        static ShellExtensionIPCProxy Proxy { get { return ShellExtensionIPCProxy.Instance; } }

        public AppTests(App app)
        {
            _app = app;
        }

        string Local(string relative)
        {
            return Path.Combine(_app.Folder, relative);
        }

        string Synced(string relative, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(relative)));
            File.WriteAllText(Local(relative), content);
            // Writes the file and waits until the extension's view of it reports inSync.
            App.WaitFor(() => Proxy.GetItemStatus(Local(relative)).Value.Status == SyncStatus.inSync, relative + " synced");
            return Local(relative);
        }

        [Fact]
        public void A_PublicationRequestsWhileLoggedOutAreDropped()
        {
            // Runs first, before any sign-in, so there is no publication service yet.
            Assert.Null(M.Publication);
            _app.Side.Ipc.Publish(Path.Combine(App.Home, "x.txt"));
            _app.Side.Ipc.Unpublish(Path.Combine(App.Home, "x.txt"));
            // Neither call throws, and the link asked for afterwards is null.
            Assert.Null(Proxy.GetPublishUrl(Path.Combine(App.Home, "x.txt")));
        }

        [Fact]
        public void B_PublishASyncedFileGetItsLinkAndUnpublishIt()
        {
            _app.EnsureSignedIn();
            var path = Synced("pub/p.txt", "public text");

            Assert.True(M.Publication.Publish(path, PublicationTtlEnum._1));
            string url = Proxy.GetPublishUrl(path);
            Assert.False(String.IsNullOrEmpty(url));
            // The link works for a plain HTTP client with no token.
            using (var client = new WebClient())
                Assert.Equal("public text", client.DownloadString(url));
            // The account lists the link by container and by a path that starts with a slash.
            Assert.Contains(M.CurrentAccount.GetAllPublications(), l => l.Container == "default" && l.Uri == "/pub/p.txt");
            var status = Proxy.GetItemStatus(path).Value;
            Assert.True(status.Published && status.CanBePublished);

            M.Publication.Unpublish(path);
            Assert.DoesNotContain(M.CurrentAccount.GetAllPublications(), l => l.Uri == "/pub/p.txt");
            // Once unpublished, the URL is an empty string, unlike the null seen while logged out.
            Assert.Equal("", Proxy.GetPublishUrl(path));
            Assert.False(Proxy.GetItemStatus(path).Value.Published);
        }

        [Fact]
        public void C_ItemStatusOfSyncedPendingExcludedAndUnmanagedItems()
        {
            _app.EnsureSignedIn();
            var dir = M.PathController.GetSynchronizedDirByName("default");
            // Excludes st/excluded from sync; the filters are cleared at the end for later tests.
            dir.ChangeFilters(new[] { "st/excluded" });
            dir.Save();
            Directory.CreateDirectory(Local("st/excluded"));
            var synced = Synced("st/synced.txt", "synced");

            File.WriteAllText(Local("st/pending.txt"), "pending");
            // A file written but not yet synced reports notInSync and can still be published.
            var pending = Proxy.GetItemStatus(Local("st/pending.txt")).Value;
            Assert.Equal(SyncStatus.notInSync, pending.Status);
            Assert.True(pending.CanBePublished);

            // An excluded folder has no sync status and cannot be published.
            var excluded = Proxy.GetItemStatus(Local("st/excluded")).Value;
            Assert.Equal(SyncStatus.none, excluded.Status);
            Assert.False(excluded.CanBePublished);

            var plain = Path.Combine(App.Home, "plain");
            Directory.CreateDirectory(plain);
            // Waits for idle before querying a folder outside the synced tree.
            App.WaitFor(() => M.StateManager.CurrentState == StateManager.State.Idle, "idle");
            // The path is passed with a trailing slash.
            var unmanaged = Proxy.GetItemStatus(plain + "/").Value;
            Assert.Equal(SyncStatus.none, unmanaged.Status);
            // A plain folder under HOME reports BackupStatus.backup and cannot be published.
            Assert.Equal(BackupStatus.backup, unmanaged.BackupStatus);
            Assert.False(unmanaged.CanBePublished);
            dir.ChangeFilters(new string[0]);
            dir.Save();
        }

        BackupDir BackupOf(BackupDir backup)
        {
            // Looks the backup up again by name to get the container's current instance.
            return (BackupDir)M.PathController.GetContainerByName(backup.Name);
        }

        [Fact]
        public void D_BackupStatusesThenOlderVersionsDownloadedById()
        {
            _app.EnsureSignedIn();
            App.WaitFor(() => M.StateManager.CurrentState == StateManager.State.Idle, "idle");
            var docs = Path.Combine(App.Home, "docs");
            Directory.CreateDirectory(docs);
            var file = Path.Combine(docs, "v.txt");
            File.WriteAllText(file, "first");
            var backup = M.PathController.CreateBackup("docs", docs, BackupFrequency.Never, -1, BackupDeletedFilesHandling.Keep, CancellationToken.None);
            M.QueueSynchronization(backup.File);
            // The root and version statuses are reported right after the backup is created, before
            // its first run ends.
            Assert.Equal(BackupStatus.root, Proxy.GetItemStatus(docs).Value.BackupStatus);
            Assert.Equal(BackupStatus.version, Proxy.GetItemStatus(file).Value.BackupStatus);

            App.WaitFor(() => BackupOf(backup).GetFile("v.txt") != null, "first run");
            File.WriteAllText(file, "second");
            // The timestamp is moved a minute ahead so the second run sees the file as changed.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
            // Asks for another backup run through the extension's channel.
            Proxy.IncrementBackup(docs);
            App.WaitFor(() => M.CurrentAccount.ListVersions(BackupOf(backup), CancellationToken.None).Any(), "second run");
            // The program indexes versions three minutes after a run.
            M.PathController.QueueBackupVersionIndexation(BackupOf(backup));
            App.WaitFor(() => Proxy.GetOlderVersions(file).Length == 1, "older version");

            var older = Proxy.GetOlderVersions(file).Single();
            // A later listing numbers its versions anew: the earlier id names none.
            var again = Proxy.GetOlderVersions(file).Single();
            // The id from the first listing no longer resolves once the list has been fetched
            // again.
            Assert.Null(_app.Side.Ipc.GetOlderVersionDescriptor(older.Item1));
            // Both listings describe the same version.
            Assert.Equal(older.Item2, again.Item2);

            _app.Side.DownloadTarget = Path.Combine(App.Home, "restored.txt");
            Proxy.DownloadOlderVersion(again.Item1);
            // The restored file holds the first content, which was replaced on disk by the second
            // run.
            App.WaitFor(() => File.Exists(_app.Side.DownloadTarget) && File.ReadAllText(_app.Side.DownloadTarget) == "first", "older version downloaded");
        }

        [Fact]
        public void E_SelectiveSyncTreeFromLocalAndRemoteFolders()
        {
            _app.EnsureSignedIn();
            var dir = M.PathController.GetSynchronizedDirByName("default");
            dir.ChangeFilters(new[] { "tree/off" });
            dir.Save();
            Directory.CreateDirectory(Local("tree/local/deep"));
            Directory.CreateDirectory(Local("tree/off/under"));
            // A file that exists only on the server, put there as another client would.
            _app.RemoteCall("PUT", "tree/remote/r.txt", "remote only");

            // A folder under the path first given to the view model, which the later LocalPath
            // change must drop.
            Directory.CreateDirectory(Path.Combine(App.Home, "elsewhere/only-here"));

            // As in the wizard: made on the view's thread for one folder, then another is chosen.
            var view = new ViewThread();
            var runner = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(view);
            // Built while the view context is current, so the work it posts goes to that view.
            var vm = new SelectiveSyncViewModel(dir, Path.Combine(App.Home, "elsewhere"));
            vm.LocalPath = dir.LocalPath;
            // Puts back the test thread's context before the view's work is run.
            SynchronizationContext.SetSynchronizationContext(runner);
            var treeSetOn = new List<int>();
            // Notes the thread on which each SynchronizationTree change is raised.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == "SynchronizationTree") treeSetOn.Add(Thread.CurrentThread.ManagedThreadId); };
            // Runs the two callbacks the view model posted.
            view.Run(2);
            Assert.True(vm.HasFinishedListing, vm.StatusMessage);
            // The tree was set exactly once, and on the test thread that ran the view's callbacks.
            Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, treeSetOn);
            var nodes = new Dictionary<string, FolderViewModel>();
            Action<FolderViewModel> walk = null;
            // Walks the tree recursively and indexes nodes by path; Children may be null.
            walk = n => { nodes[n.Path] = n; foreach (var c in n.Children ?? Enumerable.Empty<FolderViewModel>()) walk(c); };
            walk(vm.SynchronizationTree.Single());

            Assert.True(nodes["tree/local/deep"].Activated);
            Assert.True(nodes["tree/remote"].Activated);
            Assert.False(nodes["tree/off"].Activated);
            Assert.False(nodes["tree/off/under"].Activated);
            // The parent folder has both active and inactive children and reports null.
            Assert.Null(nodes["tree"].Activated);
            // The listing follows the LocalPath set afterwards, not the first path given.
            Assert.False(nodes.ContainsKey("only-here"));
            nodes["tree/local"].Activated = false;
            vm.Apply();
            vm.Save();
            // Turning off tree/local adds it and its subfolder to the existing filters, listed
            // here in ordinal order.
            Assert.Equal(new[] { "tree/local", "tree/local/deep", "tree/off", "tree/off/under" }, dir.Filters.OrderBy(f => f, StringComparer.Ordinal));
            // Clears the filters for the tests that follow.
            dir.ChangeFilters(new string[0]);
            dir.Save();
        }

        [Fact]
        public void F_RemoveALinkTheServiceNoLongerHas()
        {
            _app.EnsureSignedIn();
            var path = Synced("pub/gone.txt", "gone");
            Assert.True(M.Publication.Publish(path, PublicationTtlEnum._1));
            // Gone from the service (expired, or removed by another client); the program still lists it.
            _app.Server.Accounts.FindUser(App.Email).Links.Clear();

            var messages = new List<CoreMessage>();
            // The subscription is disposed right after the unpublish call returns.
            using (M.Messages.Subscribe(messages.Add))
                Proxy.Unpublish(path);
            // Unpublishing a link the server no longer has produces the ObjectWasNotPublished
            // message.
            Assert.Contains(messages, m => m.MessageKind == CoreMessage.WellKnownMessages.ObjectWasNotPublished);
            // The published flag clears only after the link list is reloaded, so the test polls
            // for it.
            App.WaitFor(() => !Proxy.GetItemStatus(path).Value.Published, "link list reloaded");
        }
    }
}

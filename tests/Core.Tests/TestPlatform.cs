/*
 * Sets up the platform that every core test shares: a case-insensitive file system by default,
 * SQLite, two system-filter patterns, and a backend that supports nothing except bug reports. The
 * static constructor empties the scratch HOME and installs the single instance, so settings, the
 * database and the registry start empty. Install has an empty body, and calling it only ensures
 * the static constructor has run. The assembly attribute turns off parallel tests, because the
 * platform, the comparer and LastBugReport are process-wide state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Security;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Hubic.Sync.Library.Interface.Constant;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// Test helper: a platform with a case-insensitive file system, SQLite, a few system filters
    /// and no backend, installed once over an emptied scratch HOME (settings, database, registry).
    /// </summary>
    public sealed class TestPlatform : PlatformManager, IVirtualFileSystem
    {
        /// <summary>HOME, set by Core.Tests.runsettings before the test host starts.</summary>
        public static readonly string Scratch = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        /// <summary>
        /// Kept as a typed reference so that tests can change PathComparer on the installed
        /// platform.
        /// </summary>
        public static readonly TestPlatform Current;
        /// <summary>The last bug report sent to the backend.</summary>
        public static string LastBugReport;

        static TestPlatform()
        {
            // Asserting the prefix before the recursive delete means a HOME outside that folder
            // stops the set-up instead of being wiped.
            Assert.StartsWith("/tmp/telmeria-core-tests", Scratch);
            if (Directory.Exists(Scratch))
                Directory.Delete(Scratch, true);
            Directory.CreateDirectory(Scratch);
            Current = new TestPlatform();
            Instance = Current;
            // Confirms that the configuration directory lies inside the scratch folder.
            Assert.StartsWith(Scratch, Miscellaneous.CONF_DIRECTORY);
        }

        /// <summary>
        /// The body is empty. Its only effect is that naming the class runs the static constructor
        /// before a test uses the platform.
        /// </summary>
        public static void Install() { }

        /// <summary>
        /// Settable so that a test can switch glob matching to case-sensitive. The default ignores
        /// case.
        /// </summary>
        public StringComparer PathComparer { get; set; } = StringComparer.OrdinalIgnoreCase;

        public override IVirtualFileSystem FileSystem { get { return this; } }
        public override DbProviderFactory DbProviderFactory { get { return System.Data.SQLite.SQLiteFactory.Instance; } }
        /// <summary>
        /// The two patterns match Thumbs.db and anything under $Recycle.Bin at any depth.
        /// </summary>
        public override IEnumerable<string> SystemFilters { get { return new[] { "*/Thumbs.db", "*/$Recycle.Bin/*" }; } }
        public override IEnumerable<string> SystemMetaFiles { get { return new[] { "Thumbs.db" }; } }
        public override ILink Link { get { return null; } }
        /// <summary>
        /// Every backend is a NoBackend.
        /// </summary>
        public override IAccountHandler MakeBackend() { return new NoBackend(); }
        public override IFSWatcher MakeFSWatcher(string path) { throw new NotSupportedException(); }
        public override NetworkCredential CreateNetworkCredential(string username, SecureString password) { throw new NotSupportedException(); }
        /// <summary>
        /// A no-op, so startup-launcher changes succeed without touching the machine.
        /// </summary>
        public override void SetStartupLauncher(bool install) { }

        public IFileInfo Info(string path) { throw new NotSupportedException(); }
        /// <summary>
        /// True for either a file or a folder at the path.
        /// </summary>
        public bool Exists(string path) { return File.Exists(path) || Directory.Exists(path); }
        public IEnumerable<IFileInfo> List(string folderPath) { throw new NotSupportedException(); }
        public void Mkdir(string path) { Directory.CreateDirectory(path); }
        public void Move(string sourcePath, string destPath) { throw new NotSupportedException(); }
        public void Copy(string sourcePath, string destPath) { throw new NotSupportedException(); }
        public void Delete(string path, bool recursive, bool useRecycleBin) { throw new NotSupportedException(); }
        public void Notify(string path, string origin) { }
        /// <summary>
        /// Paths and names pass through unchanged, with no mapping, sanitising or normalisation.
        /// </summary>
        public string GetPhysicalPath(string path) { return path; }
        public string SanitizeFileName(string fileName) { return fileName; }
        public bool NeedsNormalization { get { return false; } }

        /// <summary>
        /// A backend whose members throw NotSupportedException, except the anonymous-report
        /// property, ReportEvent, and ReportBug, which records only the report text in
        /// LastBugReport for the tests to read.
        /// </summary>
        private sealed class NoBackend : IAccountHandler
        {
            public bool EnableAnonymousReports { get; set; }
            public IAccount Connect(string login, string password) { throw new NotSupportedException(); }
            public IAccount Reconnect(string login, string refreshToken) { throw new NotSupportedException(); }
            public void ReportBug(string customerUuid, string session, string reference, string reportType, string report, string customerComment) { LastBugReport = report; }
            public void ReportEvent(string eventName) { }
            public void CreateAccount(string email, string name, string surname, string password, System.Globalization.RegionInfo country, System.Globalization.CultureInfo language) { throw new NotSupportedException(); }
            public void RecoverPasswordFromEmail(string email) { throw new NotSupportedException(); }
            public Telmeria.API.Hubic.HubicAgreements GetHubicAgreements(System.Globalization.RegionInfo country) { throw new NotSupportedException(); }
            public Telmeria.API.Hubic.HubicGreeting GetGreetings(System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
            public Stream GetSlideshowManifest(System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
            /// <summary>
            /// Throws like the other network calls, so any connectivity check made through this
            /// backend ends in NotSupportedException.
            /// </summary>
            public bool TestInternetConnection(int timeoutSecs, System.Threading.CancellationToken token) { throw new NotSupportedException(); }
        }
    }
}

/*
 * Runs the appcast Updater end to end against a local server that serves a folder holding the feed
 * and two installers: one with the expected bytes and one with those bytes reversed. The static
 * constructor writes the files, starts the server and stores the feed address under the
 * UpdateChannel registry value, which the tests read back through GlobalOptions. Check rewrites
 * feed.xml with the given items, builds an Updater with the public half of a DSA key made here,
 * and collects its offers. Item always signs the real installer's hash, whatever file it points
 * at. Apply runs an offer's download and records its path so Dispose can delete it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading;
using Telmeria.AppcastUpdater;
using GlobalOptions = Telmeria.Hubic.Sync.GlobalOptions;
using Xunit;

namespace Base.Tests
{
    /// <summary>
    /// Updates end to end: the feed and the installers are static files of the local server, the
    /// Updater is built as Model builds it (UpdateChannel setting, GlobalOptions as settings,
    /// acceptUnsigned false) with a key pair made here.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The same folder is reused across runs; its files are rewritten each time.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "base-tests-feed");
        /// <summary>
        /// Holds 100000 bytes cycling from 0 to 255, since the cast keeps only the low byte.
        /// </summary>
        static readonly byte[] Installer = Enumerable.Range(0, 100000).Select(i => (byte) i).ToArray();
        /// <summary>
        /// The private half signs in Item; the public half is given to each Updater as XML.
        /// </summary>
        static readonly DSACryptoServiceProvider Key = new DSACryptoServiceProvider(1024);
        static readonly HubicServer.Server Server;
        static readonly Version Current = new Version(2, 0, 0, 0);

        static UpdaterTests()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, "setup.exe"), Installer);
            File.WriteAllBytes(Path.Combine(Folder, "tampered.exe"), Installer.Reverse().ToArray());
            // Every URL below is built from BaseAddress rather than a fixed port.
            Server = new HubicServer.Server(0, "user@example.com", "password", Folder).Start();
            // The program reads the feed address from the registry, as a user or an admin sets it.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\TELMERIA\hubiC-sync").SetValue("UpdateChannel", Server.BaseAddress + "/feed.xml");
        }

        /// <summary>
        /// Installer paths handed out by Apply, deleted after each test whether or not the download
        /// kept them.
        /// </summary>
        readonly List<string> _downloads = new List<string>();

        public UpdaterTests()
        {
            // GlobalOptions is shared by the whole process, so settings left by an earlier test
            // would hide offers or mark them as already notified.
            GlobalOptions.Instance.IgnoreUpdatesUpTo = null;
            GlobalOptions.Instance.LastNotifiedUpdate = null;
        }

        public void Dispose()
        {
            foreach (var path in _downloads)
                File.Delete(path);
        }

        static string Item(string version, string file, bool signed = true)
        {
            // The signature is over the genuine installer's SHA-1, so an item pointing at
            // tampered.exe carries a signature that does not match; an unsigned item gets no
            // signature attribute at all.
            var signature = signed ? " sparkle:dsaSignature=\"" + Convert.ToBase64String(Key.CreateSignature(SHA1.Create().ComputeHash(Installer))) + "\"" : "";
            // Each item has an untagged and a French title and description, so the test can check
            // which language is chosen.
            return "<item><title>Version " + version + "</title><title xml:lang=\"fr\">Version " + version + " (fr)</title>" +
                "<description>Notes</description><description xml:lang=\"fr\">Notes (fr)</description><pubDate>Wed, 01 Jan 2025 00:00:00 GMT</pubDate>" +
                "<enclosure url=\"" + Server.BaseAddress + "/" + file + "\" length=\"" + Installer.Length + "\" sparkle:version=\"" + version + "\"" + signature + " /></item>";
        }

        static Updater Check(List<NewVersionDescriptor> offers, params string[] items)
        {
            // The sparkle prefix must be bound for the enclosure's version and signature
            // attributes to be read.
            File.WriteAllText(Path.Combine(Folder, "feed.xml"), "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" + string.Concat(items) + "</channel></rss>");
            // The final false refuses unsigned enclosures.
            var updater = new Updater(new Uri(GlobalOptions.Instance.UpdateChannel), Current, GlobalOptions.Instance, TimeSpan.FromHours(12), Key.ToXmlString(false), false);
            // The caller reads the offers list as soon as this returns.
            updater.DoUpdateCheck(Observer.Create<NewVersionDescriptor>(offers.Add));
            return updater;
        }

        /// <summary>Applies the offer; gives the installer's path and the error, if any.</summary>
        Tuple<string, UpdateException> Apply(NewVersionDescriptor offer)
        {
            // Item2 is the installer's path, known before the download runs; Item1 is the download
            // sequence.
            var apply = offer.Apply();
            // Recorded before waiting, so the file is deleted in Dispose even when the download
            // fails.
            _downloads.Add(apply.Item2);
            try
            {
                // Rx's Wait blocks until the sequence ends and rethrows its error as it is, which
                // is what the catch below relies on.
                apply.Item1.LastOrDefaultAsync().Wait();
                return Tuple.Create(apply.Item2, (UpdateException) null);
            }
            catch (UpdateException e)
            {
                return Tuple.Create(apply.Item2, e);
            }
        }

        [Fact]
        public void NewerSignedVersionIsOfferedInTheUiCultureDownloadedAndChecked()
        {
            var offers = new List<NewVersionDescriptor>();
            var culture = Thread.CurrentThread.CurrentUICulture;
            // fr-FR makes the updater pick the items' xml:lang="fr" text.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            try
            {
                // The last item has no title or notes in the UI language nor untagged: its first ones show.
                Check(offers, Item("2.1.0.5", "setup.exe"), Item("2.0.0.0", "setup.exe"),
                    Item("2.0.5.0", "setup.exe").Replace("<title>", "<title xml:lang=\"en\">").Replace("<description>", "<description xml:lang=\"en\">").Replace("\"fr\"", "\"de\""));
            }
            finally
            {
                // Restored in finally so other tests on this thread keep their UI culture.
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            var offer = offers.Single();
            Assert.Equal(new object[] { new Version(2, 1, 0, 5), Current, "Version 2.1.0.5 (fr)", "Notes (fr)", 2, "Version 2.0.5.0" },
                new object[] { offer.NewVersion, offer.CurrentVersion, offer.ReleaseNotes.First().Title, offer.ReleaseNotes.First().ReleaseNotes, offer.ReleaseNotes.Count(), offer.ReleaseNotes.Last().Title });

            var result = Apply(offer);
            Assert.Null(result.Item2);
            // The downloaded file holds exactly the served installer bytes.
            Assert.Equal(Installer, File.ReadAllBytes(result.Item1));
            // The downloaded path is also stored in UpdateToClear.
            Assert.Equal(result.Item1, GlobalOptions.Instance.UpdateToClear);
        }

        [Theory]
        [InlineData("tampered.exe", true)]
        [InlineData("setup.exe", false)]
        public void TamperedOrUnsignedDownloadIsRefusedAndDeleted(string file, bool signed)
        {
            var offers = new List<NewVersionDescriptor>();
            Check(offers, Item("2.1.0.0", file, signed));
            var result = Apply(offers.Single());
            // A reversed file with a signature and a correct file without one both fail with
            // SignatureCheckFailed.
            Assert.Equal(UpdateException.UpdateStatus.SignatureCheckFailed, result.Item2.Status);
            // The refused download is deleted from disk.
            Assert.False(File.Exists(result.Item1));
        }

        [Fact]
        public void OlderOrEqualVersionIsNotOffered()
        {
            var offers = new List<NewVersionDescriptor>();
            Check(offers, Item("2.0.0.0", "setup.exe"), Item("1.9.0.0", "setup.exe"));
            Assert.Empty(offers);
        }

        [Fact]
        public void NotifiedVersionIsMarkedAndIgnoredVersionIsNotOfferedAgain()
        {
            var offers = new List<NewVersionDescriptor>();
            var updater = Check(offers, Item("2.1.0.0", "setup.exe"));
            // A second check on the same updater and feed offers the same version again.
            updater.DoUpdateCheck(Observer.Create<NewVersionDescriptor>(offers.Add));
            // The first offer is new; the repeat reports it was notified before, which depends on
            // LastNotifiedUpdate being cleared in the constructor.
            Assert.Equal(new[] { false, true }, offers.Select(o => o.HasBeenNotifiedBefore));

            // Ignore(true) stores the version in IgnoreUpdatesUpTo, so a fresh Updater reading the
            // same feed offers nothing.
            offers[1].Ignore(true);
            Assert.Equal(new Version(2, 1, 0, 0), GlobalOptions.Instance.IgnoreUpdatesUpTo);
            offers.Clear();
            Check(offers, Item("2.1.0.0", "setup.exe"));
            Assert.Empty(offers);
        }
    }
}

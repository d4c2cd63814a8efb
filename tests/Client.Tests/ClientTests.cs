/*
 * Drives the account handler and storage client against the local test server: sign-in and token
 * renewal, sign-in through an authenticating proxy, account creation, object transfers small and
 * segmented, container metadata, public links, quota, backup versions and cleanup, bug reports and
 * upload throttling. Every test in ClientTests shares the ServerFixture through IClassFixture, so
 * its server and the lowered segment size hold for all of them. Tests delete the objects they
 * write, so later listings and byte counts start clean. Put and Get wrap the client's stream calls
 * on the default sync container. BasicAuthProxy demands Basic credentials, then relays each
 * request to the local server and records what it saw.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvriLix.Swift.ObjectOperations;
using HubicServer;
using Telmeria.API.Hubic;
using Telmeria.EvriLix;
using Telmeria.EvriLix.Swift;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync;
using Xunit;

namespace Client.Tests
{
    public sealed class ServerFixture : IDisposable
    {
        public const string User = "user@example.com", Password = "secret-pass";
        /// <summary>
        /// Started once for the whole class; every address used below comes from its BaseAddress.
        /// </summary>
        public readonly Server Server = new Server(0, User, Password).Start();

        /// <summary>
        /// SwiftConstants is static, so the smaller segment size stays in force for the rest of the
        /// process.
        /// </summary>
        public ServerFixture()
        {
            // Large objects start above 64 KiB here instead of 100 MiB.
            Telmeria.EvriLix.Swift.SwiftConstants.DEFAULT_SEGMENT_SIZE = 64 * 1024;
        }

        /// <summary>The handler as the platform builds it, pointed at the local server.</summary>
        public HubicAccountHandler Handler()
        {
            return new HubicAccountHandler("test-application-key", Server.BaseAddress) { EnableAnonymousReports = false };
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class ClientTests : IClassFixture<ServerFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// The "default" sync container; every path passed to Obj lives in it.
        /// </summary>
        private static readonly IContainer Default = new ContainerDescriptor("default", ContainerKind.Synchronization);
        private readonly ServerFixture _f;

        public ClientTests(ServerFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// The same size and seed always give the same bytes; the upload test uses the seed size +
        /// 1 so that the first write differs from the overwrite.
        /// </summary>
        private static byte[] Data(int size, int seed)
        {
            var b = new byte[size];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// The null hash and size -1 are for lookups, copies and deletes where the content is not
        /// given.
        /// </summary>
        private static IStorableObject Obj(string path, IHash hash = null, long size = -1, bool folder = false)
        {
            return new StorableObjectDescriptor(Default, path, folder, hash, size);
        }

        private static void Put(IAccount acc, string path, byte[] data)
        {
            using (var s = new MemoryStream(data))
            {
                // Computing the hash reads the stream, so it is rewound before the upload reads it
                // again.
                var hash = acc.ComputeHash(Default, s, None);
                s.Seek(0, SeekOrigin.Begin);
                // The upload test reads this metadata value back through Get.
                acc.Put(s, Obj(path, hash, data.Length), None, null, new Dictionary<string, string> { { "hubiclocallastmodified", "2020-01-02T03:04:05" } });
            }
        }

        private static byte[] Get(IAccount acc, string path, out IDictionary<string, string> meta)
        {
            using (var s = new MemoryStream())
            {
                // Get writes the content into the stream and returns the object's metadata.
                meta = acc.Get(s, Obj(path), None);
                return s.ToArray();
            }
        }

        [Fact]
        public void SignIn_Reconnect_WrongPassword()
        {
            var handler = _f.Handler();
            using (var acc = handler.Connect(ServerFixture.User, ServerFixture.Password))
            {
                Assert.Equal(ServerFixture.User, acc.Email);
                // The refresh token from the first sign-in opens a second account.
                using (var again = handler.Reconnect(ServerFixture.User, acc.RefreshToken))
                {
                    // An access token that expired is renewed with the refresh token.
                    _f.Server.Accounts.ExpireAccessTokens();
                    Assert.Empty(again.GetAllPublications());
                }
            }
            var e = Assert.Throws<LoginException>(() => handler.Connect(ServerFixture.User, "wrong"));
            // A wrong password is reported with the localized BAD_IDENTIFIERS message.
            Assert.Equal(Translations.BAD_IDENTIFIERS, e.LocalizedMessage);
            Assert.Throws<LoginException>(() => handler.Reconnect(ServerFixture.User, "unknown-refresh-token"));
        }

        [Fact]
        public void SignInThroughAProxyThatAsksForCredentials()
        {
            // The default proxy is shared by the whole process, so it is restored in finally.
            var previous = WebRequest.DefaultWebProxy;
            using (var proxy = new BasicAuthProxy())
            {
                // As Model.InstallProxy sets it from the proxy settings. Loopback addresses never go
                // through a proxy, so the account API is given a name that only the proxy knows.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", proxy.Port) { Credentials = new NetworkCredential("proxy-user", "proxy-pass") };
                try
                {
                    var handler = new HubicAccountHandler("test-application-key", "http://account-api.test:" + new Uri(_f.Server.BaseAddress).Port) { EnableAnonymousReports = false };
                    using (var acc = handler.Connect(ServerFixture.User, ServerFixture.Password))
                        Assert.Equal(ServerFixture.User, acc.Email);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = previous;
                }
                // The first try, without credentials, got 407; the retry carried the Basic header
                // shown on the next line.
                Assert.Contains("407 POST /oauth/token/", proxy.Seen);
                Assert.Contains("Basic cHJveHktdXNlcjpwcm94eS1wYXNz POST /oauth/token/", proxy.Seen);
            }
        }

        [Fact]
        public void CreateAccount_RecoverPassword_Terms()
        {
            var handler = _f.Handler();
            // A newly created account comes with the default sync container.
            handler.CreateAccount("new@example.com", "New", "User", "password-1", new RegionInfo("FR"), new CultureInfo("fr-FR"));
            using (var acc = handler.Connect("new@example.com", "password-1"))
                Assert.Contains(acc.Containers(None), c => c.Name == "default" && c.Kind == ContainerKind.Synchronization);
            // The fixture's own address is already taken, so creation fails with AlreadyExists.
            var taken = Assert.Throws<ServiceError>(() => handler.CreateAccount(ServerFixture.User, "A", "B", "password-2", new RegionInfo("FR"), new CultureInfo("fr-FR")));
            Assert.Equal(ServiceError.ErrorKind.AlreadyExists, taken.Kind);
            var invalid = Assert.Throws<ServiceError>(() => handler.CreateAccount("not-an-address", "A", "B", "password-2", new RegionInfo("FR"), new CultureInfo("fr-FR")));
            Assert.Equal(Translations.INVALID_EMAIL, invalid.LocalizedMessage);

            handler.RecoverPasswordFromEmail("new@example.com");
            // The server counts the recovery requests each user has made.
            Assert.Equal(1, _f.Server.Accounts.FindUser("new@example.com").RecoveryRequests);
            Assert.Equal(ServiceError.ErrorKind.NotFound, Assert.Throws<ServiceError>(() => handler.RecoverPasswordFromEmail("nobody@example.com")).Kind);

            // The agreement text comes from the server unchanged.
            Assert.Equal(_f.Server.Accounts.Agreement, handler.GetHubicAgreements(new RegionInfo("FR")).Agreement);
        }

        /// <summary>
        /// 1000 bytes stays under the 64 KiB segment size; 150 KiB goes over it and is stored as
        /// segments.
        /// </summary>
        [Theory]
        [InlineData("small", 1000)]
        [InlineData("large", 150 * 1024)]
        public void Upload_Download_Copy_Move_Delete_List(string name, int size)
        {
            using (var acc = _f.Handler().Connect(ServerFixture.User, ServerFixture.Password))
            {
                var data = Data(size, size);
                // Also checks that a path with non-ASCII characters and a space round-trips.
                acc.Mkdir(Obj(name + "/dir", folder: true), None);
                // Overwritten at once: a large object's new content goes into its own segment set.
                Put(acc, name + "/dir/fé 日.bin", Data(size, size + 1));
                Put(acc, name + "/dir/fé 日.bin", data);
                IDictionary<string, string> meta;
                Assert.Equal(data, Get(acc, name + "/dir/fé 日.bin", out meta));
                Assert.Equal("2020-01-02T03:04:05", meta["hubiclocallastmodified"]);

                // After the copy is moved, only the original remains under dir, as the listing
                // shows.
                acc.Copy(Obj(name + "/dir/fé 日.bin"), Obj(name + "/dir/copy.bin"), None);
                acc.Move(Obj(name + "/dir/copy.bin"), Obj(name + "/moved.bin"), None);
                Assert.Equal(data, Get(acc, name + "/moved.bin", out meta));

                // Listings are in name order, without the prefix itself and without excluded subtrees.
                var listed = acc.List(Obj(name), None).ToList();
                // The dir entry comes first, then the file under it, then moved.bin.
                Assert.Equal(new[] { name + "/dir", name + "/dir/fé 日.bin", name + "/moved.bin" }, listed.Select(o => o.RelativePath));
                Assert.True(listed[0].Folder);
                Assert.Equal(size, listed[1].Size);
                using (var s = new MemoryStream(data))
                    Assert.Equal(acc.ComputeHash(Default, s, None), listed[2].Hash);
                // With true the listing goes into subfolders, as the next line shows by passing
                // false; the predicate drops name/dir together with everything under it.
                Assert.Equal(new[] { name + "/moved.bin" }, acc.List(Obj(name), None, true, p => p == name + "/dir").Select(o => o.RelativePath));
                Assert.Equal(new[] { name + "/dir", name + "/moved.bin" }, acc.List(Obj(name), None, false).Select(o => o.RelativePath));

                // A large object is stored as segments, and leaves none behind once deleted.
                Func<int> segments = () => acc.List(new StorableObjectDescriptor(new ContainerDescriptor("default_segments", ContainerKind.Segment), ""), None).Count();
                // 150 KiB in 64 KiB segments gives 3 (64 + 64 + 22). The file and the moved copy
                // each own a set, and the overwritten first content left none, which makes 6. The
                // small case has none.
                Assert.Equal(size > 64 * 1024 ? 2 * 3 : 0, segments());
                acc.Delete(Obj(name + "/moved.bin"), None);
                acc.Delete(Obj(name + "/dir/fé 日.bin"), None);
                Assert.Null(acc.Exists(Obj(name + "/moved.bin"), None));
                // The empty dictionary is passed only to exercise this overload; the result must
                // still be null.
                Assert.Null(acc.Exists(Obj(name + "/dir/fé 日.bin"), None, new Dictionary<string, string>()));
                Assert.Equal(StorageError.ErrorKind.FileNotFound, Assert.Throws<StorageError>(() => Get(acc, name + "/moved.bin", out meta)).Kind);
                Assert.Equal(0, segments());
            }
        }

        [Fact]
        public void ContainerMetadata_Links_Quota()
        {
            using (var acc = _f.Handler().Connect(ServerFixture.User, ServerFixture.Password))
            {
                // Keys come back lower-cased.
                acc.AddContainerMetadata(Default, None, new Dictionary<string, string> { { "Test-Key", "value" } });
                Assert.Equal("value", acc.Metadata(Default, None, false)["test-key"]);
                // A null value removes the key.
                acc.AddContainerMetadata(Default, None, new Dictionary<string, string> { { "Test-Key", null } });
                Assert.False(acc.Metadata(Default, None, false).ContainsKey("test-key"));

                var data = Data(3000, 7);
                Put(acc, "links/shared file.txt", data);
                var link = acc.Publish(Obj("links/shared file.txt"), "comment", PublicationTtlEnum._5);
                // The link's Uri is the object's path with a leading slash, unescaped.
                Assert.Equal("/links/shared file.txt", link.Uri);
                // The public link serves the stored bytes without signing in.
                Assert.Equal(data, new System.Net.WebClient().DownloadData(link.IndirectUrl));
                // Publishing an object that already has a link fails with AlreadyExists.
                Assert.Equal(StorageError.ErrorKind.AlreadyExists, Assert.Throws<StorageError>(() => acc.Publish(Obj("links/shared file.txt"), "", PublicationTtlEnum._5)).Kind);
                Assert.Contains(acc.GetAllPublications(), l => l.Container == "default" && l.Uri == link.Uri);
                acc.Unpublish(Obj("links/shared file.txt"));
                Assert.Empty(acc.GetAllPublications());
                // Removing a link that no longer exists fails with FileNotFound.
                Assert.Equal(StorageError.ErrorKind.FileNotFound, Assert.Throws<StorageError>(() => acc.Unpublish(Obj("links/shared file.txt"))).Kind);

                var stats = acc.GetAccountStatistics(None);
                Assert.Equal(_f.Server.Accounts.Quota, stats.Quota);
                // BytesUsed matches the server's own count for u1.
                Assert.Equal(_f.Server.Store.BytesUsed("u1"), stats.BytesUsed);
                Assert.True(stats.BytesUsed >= data.Length);
                acc.Delete(Obj("links/shared file.txt"), None);
            }
        }

        [Fact]
        public void Backup_Versions_Delete_Rebuild()
        {
            TestPlatform.Install();
            // Lowered so the 200 KiB first version is stored as segments, which the cleanup check
            // relies on.
            Telmeria.EvriLix.Swift.SwiftConstants.MIN_BACKUP_SEGMENT_SIZE = 64 * 1024;
            var backup = new ContainerDescriptor("HubiC-DeskBackup_Docs", ContainerKind.DesktopBackup);
            Func<string, IStorableObject> obj = p => new StorableObjectDescriptor(backup, p);
            Action<IAccount, string, byte[]> put = (acc, p, data) =>
            {
                using (var s = new MemoryStream(data))
                {
                    var hash = acc.ComputeHash(backup, s, None);
                    s.Seek(0, SeekOrigin.Begin);
                    acc.Put(s, new StorableObjectDescriptor(backup, p, false, hash, data.Length), None);
                }
            };
            Func<IAccount, IStorableObject, byte[]> get = (acc, o) =>
            {
                using (var s = new MemoryStream())
                {
                    acc.Get(s, o, None);
                    return s.ToArray();
                }
            };
            using (var acc = _f.Handler().Connect(ServerFixture.User, ServerFixture.Password))
            {
                // Keeps one earlier version per file.
                acc.CreateContainer(backup, None, new Dictionary<string, string> { { "Hubic-DeskBackup-VersionsKept", "1" } });
                // DisplayName is the part of the container name after the backup prefix.
                Assert.Contains(acc.Containers(None, false), c => c.Name == backup.Name && c.Kind == ContainerKind.DesktopBackup && c.DisplayName == "Docs");
                // 200 KiB is over the 64 KiB backup segment size; 100 bytes is under it.
                byte[] v1 = Data(200 * 1024, 1), v2 = Data(100, 2), v3 = Data(100, 3);
                put(acc, "big.bin", v1);
                // Each overwrite keeps the previous content as a version (one kept per file).
                put(acc, "big.bin", v2);
                // Keeps the two overwrites more than a second apart.
                Thread.Sleep(1100);
                put(acc, "big.bin", v3);
                // With one version kept, v2 is the only version left of big.bin, and v1 has been
                // purged.
                var versions = acc.ListVersions(backup, None).Single();
                Assert.Equal("big.bin", versions.Key);
                Assert.Equal(v2, get(acc, versions.Value.Single().VersionHandle));
                Assert.Equal(v3, get(acc, obj("big.bin")));

                // The large first version was purged: a full cleanup collects its segments.
                acc.CleanupContainer(backup, true, None);
                // The segment container is named after the backup with the suffix _segments.
                Assert.Empty(acc.List(new StorableObjectDescriptor(new ContainerDescriptor(backup.Name + "_segments", ContainerKind.Segment), ""), None));

                put(acc, "big.bin", v1);
                Assert.Equal(v1, get(acc, obj("big.bin")));
                acc.Delete(obj("big.bin"), None);
                Assert.Empty(acc.List(obj(""), None));
                Assert.Null(acc.Exists(obj("big.bin"), None));
                // The content current at the delete, v1, is still readable as a version through
                // its handle.
                Assert.Equal(v1, get(acc, acc.ListVersions(backup, None).Single().Value.Single().VersionHandle));

                acc.DeleteContainerRecursively(backup, None);
                // The recursive delete also removes the _segments container, which shares the
                // name's prefix.
                Assert.DoesNotContain(acc.Containers(None, false), c => c.Name.StartsWith(backup.Name));
            }
        }

        [Fact]
        public void BackupGarbageCollection_EndsWhenDeletesKeepFailing()
        {
            TestPlatform.Install();
            // Deleted first so segments left by an earlier run do not carry over.
            string prefix = Path.Combine(Path.GetTempPath(), "client-tests-gc"), name = "HubiC-DeskBackup_GC";
            File.Delete(BackupOperations.GetDbPath(prefix, name));
            using (var ops = new BackupOperations(prefix, name))
            {
                // A hundred segments that no object uses, and a store that refuses every delete of them.
                using (var db = new SQLiteConnection("Data Source=" + BackupOperations.GetDbPath(prefix, name)))
                using (var insert = new SQLiteCommand("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 100) INSERT INTO Segments(MD5Hash, SHA256Hash, Size) SELECT randomblob(16), randomblob(32), i FROM n", db))
                {
                    // The recursive CTE counts 1 to 100, inserting 100 Segments rows with random
                    // hashes and sizes 1 to 100.
                    db.Open();
                    insert.ExecuteNonQuery();
                }
                // The "refused" token is what makes the store turn down each delete here.
                var c = new SwiftCredentialsHolder(null, () => new Credentials("refused", _f.Server.BaseAddress + "/v1/AUTH_u1", null)).CreateClient(None);
                var cont = new SwiftContainer(name, ContainerKind.DesktopBackup, null) { SegmentContainer = new SwiftContainer(name + "_segments") };
                // Run as a task with a 60-second limit, so a cleanup that never ends fails the
                // test instead of hanging it.
                Assert.True(Task.Run(() => ops.Cleanup(c, cont, false)).Wait(TimeSpan.FromSeconds(60)), "the collection never ends");
            }
        }

        [Fact]
        public void BugReports_EachNewReferenceIsSentOnce()
        {
            // The reports' host is reached through this proxy, which notes each request line and hangs up.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            var seen = new List<string>();
            listener.Start();
            // Records the first line of each connection and closes it. Stopping the listener makes
            // AcceptTcpClient throw SocketException, which ends this background thread.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                            lock (seen)
                                seen.Add(new StreamReader(client.GetStream()).ReadLine());
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            var previous = WebRequest.DefaultWebProxy;
            // Every request from the handler now goes through the listener above.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            try
            {
                // EnableAnonymousReports is left at its default here.
                var handler = new HubicAccountHandler("test-application-key", _f.Server.BaseAddress);
                // "second" is sent twice, so three calls carry two distinct references.
                foreach (var reference in new[] { "first", "second", "second" })
                    handler.ReportBug("uuid", "session", reference, "error", "report", "");
            }
            finally
            {
                WebRequest.DefaultWebProxy = previous;
                listener.Stop();
            }
            lock (seen)
                Assert.Equal(new[] { "CONNECT reports.example:9000 HTTP/1.1", "CONNECT reports.example:9000 HTTP/1.1" }, seen);
        }

        [Fact]
        public void ThrottledUpload_TakesTheTimeItsLimitImplies()
        {
            using (var acc = _f.Handler().Connect(ServerFixture.User, ServerFixture.Password))
            {
                // One request (below the segment size): a new request starts with a full second's budget.
                const int limit = 8 * 1024, size = 4 * limit;
                // At a limit of 8 KiB, the upload of 32 KiB is throttled.
                acc.UploadBandwidth = limit;
                try
                {
                    var watch = Stopwatch.StartNew();
                    // The first 8 KiB go out at once and the remaining 24 KiB take 3 s at the
                    // limit; the check passes at 0.6 of that, 1.8 s.
                    Put(acc, "throttled.bin", Data(size, 3));
                    // The first second's budget is spent at once, the rest at the limit.
                    Assert.True(watch.Elapsed.TotalSeconds / ((double)size / limit - 1) >= 0.6, watch.Elapsed.ToString());

                    // A transfer cancelled midway (a pause) stops with the cancellation, leaving nothing.
                    using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1.5)))
                    using (var s = new MemoryStream(Data(size, 4)))
                        Assert.ThrowsAny<OperationCanceledException>(() => acc.Put(s, Obj("cancelled.bin", acc.ComputeHash(Default, new MemoryStream(s.ToArray()), None), size), cancel.Token));
                    // The cancel at 1.5 s comes well before the roughly 3 s the upload needs, and
                    // nothing is stored under the name.
                    Assert.Null(acc.Exists(Obj("cancelled.bin"), None));
                }
                finally
                {
                    // Reset in finally so a failed assertion does not leave the limit set for the
                    // delete below.
                    acc.UploadBandwidth = 0;
                }
                acc.Delete(Obj("throttled.bin"), None);
            }
        }
    }

    /// <summary>
    /// An HTTP proxy on 127.0.0.1 that answers 407 to a request without credentials and relays the
    /// others to this machine, one request a connection; Seen has "407 METHOD path" or
    /// "CREDENTIALS METHOD path" for each.
    /// </summary>
    public sealed class BasicAuthProxy : IDisposable
    {
        /// <summary>
        /// Port 0 on loopback; the port actually assigned is read from LocalEndpoint through Port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each connection is served on a pool thread, so additions are made under a lock on the
        /// list.
        /// </summary>
        public readonly List<string> Seen = new List<string>();

        public BasicAuthProxy()
        {
            _listener.Start();
            // Stopping the listener makes AcceptTcpClient throw SocketException, which ends this
            // background thread.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => Serve(client));
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Reads one byte at a time, so nothing past the line leaves the stream. It returns null at
        /// the end of the stream and drops a trailing \r.
        /// </summary>
        private static string ReadLine(Stream s)
        {
            var line = new StringBuilder();
            for (int b; (b = s.ReadByte()) != '\n'; line.Append((char)b))
                if (b < 0)
                    return null;
            return line.ToString().TrimEnd('\r');
        }

        /// <summary>
        /// Serves one connection: it answers 407 as long as a request lacks credentials, then
        /// relays the first request that carries them and returns.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (var s = client.GetStream())
            {
                // A 407 keeps the connection open for the next try.
                for (string first; (first = ReadLine(s)) != null; )
                {
                    // A proxy is sent the full URI, so request[1] parses as a Uri; request[0] is
                    // the method.
                    string[] request = first.Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Headers end at the first empty line; repeated names keep the last value.
                    for (string line; (line = ReadLine(s)) != ""; )
                        headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                    string length, credentials;
                    // The body is read in full by its Content-Length; without that header the body
                    // is empty.
                    var body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                    for (int read = 0; read < body.Length; )
                        read += s.Read(body, read, body.Length - read);
                    var target = new Uri(request[1]);
                    headers.TryGetValue("Proxy-Authorization", out credentials);
                    lock (Seen)
                        Seen.Add((credentials ?? "407") + " " + request[0] + " " + target.AbsolutePath);
                    var head = new StringBuilder();
                    if (credentials == null)
                    {
                        // Content-Length 0 lets the client send its next try on this same
                        // connection, which the loop then reads.
                        head.Append("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\n\r\n");
                        s.Write(Encoding.ASCII.GetBytes(head.ToString()), 0, head.Length);
                        continue;
                    }
                    using (var server = new TcpClient("127.0.0.1", target.Port))
                    using (var up = server.GetStream())
                    {
                        headers["Host"] = "127.0.0.1:" + target.Port;
                        // Asks the server to close after its reply, so the CopyTo below ends.
                        headers["Connection"] = "close";
                        // The request line is rewritten from the full URI to path and query.
                        head.Append(request[0] + " " + target.PathAndQuery + " HTTP/1.1\r\n");
                        // Proxy-Authorization and any other Proxy- headers stay with the proxy.
                        foreach (var h in headers.Where(h => !h.Key.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)))
                            head.Append(h.Key + ": " + h.Value + "\r\n");
                        // head.Length works as the byte count because ASCII gives one byte per
                        // character.
                        up.Write(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()), 0, head.Length);
                        up.Write(body, 0, body.Length);
                        // The reply says the connection closes, so the client never reuses it.
                        head.Clear();
                        // Copies the reply's header lines without any Connection header, which is
                        // added back as close below.
                        for (string line; (line = ReadLine(up)) != ""; )
                            if (!line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
                                head.Append(line + "\r\n");
                        s.Write(Encoding.ASCII.GetBytes(head.Append("Connection: close\r\n\r\n").ToString()), 0, head.Length);
                        // The reply body is copied until the server closes the connection.
                        up.CopyTo(s);
                    }
                    // Only one request is relayed per connection, after which the client
                    // connection is closed.
                    return;
                }
            }
        }

        public void Dispose()
        {
            // Makes the accept thread's AcceptTcpClient throw, which ends that thread.
            _listener.Stop();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using HubicServer;
using Telmeria.API.Hubic;
using Telmeria.EvriLix;
using Telmeria.Hubic.Interface;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Sync;
using Xunit;

namespace Client.Tests
{
    public sealed class ServerFixture : IDisposable
    {
        public const string User = "user@example.com", Password = "secret-pass";
        public readonly Server Server = new Server(0, User, Password).Start();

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
        private static readonly IContainer Default = new ContainerDescriptor("default", ContainerKind.Synchronization);
        private readonly ServerFixture _f;

        public ClientTests(ServerFixture f)
        {
            _f = f;
        }

        private static byte[] Data(int size, int seed)
        {
            var b = new byte[size];
            new Random(seed).NextBytes(b);
            return b;
        }

        private static IStorableObject Obj(string path, IHash hash = null, long size = -1, bool folder = false)
        {
            return new StorableObjectDescriptor(Default, path, folder, hash, size);
        }

        private static void Put(IAccount acc, string path, byte[] data)
        {
            using (var s = new MemoryStream(data))
            {
                var hash = acc.ComputeHash(Default, s, None);
                s.Seek(0, SeekOrigin.Begin);
                acc.Put(s, Obj(path, hash, data.Length), None, null, new Dictionary<string, string> { { "hubiclocallastmodified", "2020-01-02T03:04:05" } });
            }
        }

        private static byte[] Get(IAccount acc, string path, out IDictionary<string, string> meta)
        {
            using (var s = new MemoryStream())
            {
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
                using (var again = handler.Reconnect(ServerFixture.User, acc.RefreshToken))
                {
                    // An access token that expired is renewed with the refresh token.
                    _f.Server.Accounts.ExpireAccessTokens();
                    Assert.Empty(again.GetAllPublications());
                }
            }
            var e = Assert.Throws<LoginException>(() => handler.Connect(ServerFixture.User, "wrong"));
            Assert.Equal(Translations.BAD_IDENTIFIERS, e.LocalizedMessage);
            Assert.Throws<LoginException>(() => handler.Reconnect(ServerFixture.User, "unknown-refresh-token"));
        }

        [Fact]
        public void CreateAccount_RecoverPassword_Terms()
        {
            var handler = _f.Handler();
            handler.CreateAccount("new@example.com", "New", "User", "password-1", new RegionInfo("FR"), new CultureInfo("fr-FR"));
            using (var acc = handler.Connect("new@example.com", "password-1"))
                Assert.Contains(acc.Containers(None), c => c.Name == "default" && c.Kind == ContainerKind.Synchronization);
            var taken = Assert.Throws<ServiceError>(() => handler.CreateAccount(ServerFixture.User, "A", "B", "password-2", new RegionInfo("FR"), new CultureInfo("fr-FR")));
            Assert.Equal(ServiceError.ErrorKind.AlreadyExists, taken.Kind);
            var invalid = Assert.Throws<ServiceError>(() => handler.CreateAccount("not-an-address", "A", "B", "password-2", new RegionInfo("FR"), new CultureInfo("fr-FR")));
            Assert.Equal(Translations.INVALID_EMAIL, invalid.LocalizedMessage);

            handler.RecoverPasswordFromEmail("new@example.com");
            Assert.Equal(1, _f.Server.Accounts.FindUser("new@example.com").RecoveryRequests);
            Assert.Equal(ServiceError.ErrorKind.NotFound, Assert.Throws<ServiceError>(() => handler.RecoverPasswordFromEmail("nobody@example.com")).Kind);

            Assert.Equal(_f.Server.Accounts.Agreement, handler.GetHubicAgreements(new RegionInfo("FR")).Agreement);
        }

        [Theory]
        [InlineData("small", 1000)]
        [InlineData("large", 150 * 1024)]
        public void Upload_Download_Copy_Move_Delete_List(string name, int size)
        {
            using (var acc = _f.Handler().Connect(ServerFixture.User, ServerFixture.Password))
            {
                var data = Data(size, size);
                acc.Mkdir(Obj(name + "/dir", folder: true), None);
                Put(acc, name + "/dir/f.bin", data);
                IDictionary<string, string> meta;
                Assert.Equal(data, Get(acc, name + "/dir/f.bin", out meta));
                Assert.Equal("2020-01-02T03:04:05", meta["hubiclocallastmodified"]);

                acc.Copy(Obj(name + "/dir/f.bin"), Obj(name + "/dir/copy.bin"), None);
                acc.Move(Obj(name + "/dir/copy.bin"), Obj(name + "/moved.bin"), None);
                Assert.Equal(data, Get(acc, name + "/moved.bin", out meta));

                // Listings are in name order, without the prefix itself and without excluded subtrees.
                var listed = acc.List(Obj(name), None).ToList();
                Assert.Equal(new[] { name + "/dir", name + "/dir/f.bin", name + "/moved.bin" }, listed.Select(o => o.RelativePath));
                Assert.True(listed[0].Folder);
                Assert.Equal(size, listed[1].Size);
                using (var s = new MemoryStream(data))
                    Assert.Equal(acc.ComputeHash(Default, s, None), listed[2].Hash);
                Assert.Equal(new[] { name + "/moved.bin" }, acc.List(Obj(name), None, true, p => p == name + "/dir").Select(o => o.RelativePath));
                Assert.Equal(new[] { name + "/dir", name + "/moved.bin" }, acc.List(Obj(name), None, false).Select(o => o.RelativePath));

                acc.Delete(Obj(name + "/moved.bin"), None);
                acc.Delete(Obj(name + "/dir/f.bin"), None);
                Assert.Null(acc.Exists(Obj(name + "/moved.bin"), None));
                Assert.Null(acc.Exists(Obj(name + "/dir/f.bin"), None, new Dictionary<string, string>()));
                Assert.Equal(StorageError.ErrorKind.FileNotFound, Assert.Throws<StorageError>(() => Get(acc, name + "/moved.bin", out meta)).Kind);
                // A large object leaves no segment behind once deleted.
                var seg = acc.List(new StorableObjectDescriptor(new ContainerDescriptor("default_segments", ContainerKind.Segment), ""), None).Count();
                Assert.Equal(0, seg);
            }
        }

        [Fact]
        public void ContainerMetadata_Links_Quota()
        {
            using (var acc = _f.Handler().Connect(ServerFixture.User, ServerFixture.Password))
            {
                acc.AddContainerMetadata(Default, None, new Dictionary<string, string> { { "Test-Key", "value" } });
                Assert.Equal("value", acc.Metadata(Default, None, false)["test-key"]);
                acc.AddContainerMetadata(Default, None, new Dictionary<string, string> { { "Test-Key", null } });
                Assert.False(acc.Metadata(Default, None, false).ContainsKey("test-key"));

                var data = Data(3000, 7);
                Put(acc, "links/shared file.txt", data);
                var link = acc.Publish(Obj("links/shared file.txt"), "comment", PublicationTtlEnum._5);
                Assert.Equal("/links/shared file.txt", link.Uri);
                Assert.Equal(data, new System.Net.WebClient().DownloadData(link.IndirectUrl));
                Assert.Equal(StorageError.ErrorKind.AlreadyExists, Assert.Throws<StorageError>(() => acc.Publish(Obj("links/shared file.txt"), "", PublicationTtlEnum._5)).Kind);
                Assert.Contains(acc.GetAllPublications(), l => l.Container == "default" && l.Uri == link.Uri);
                acc.Unpublish(Obj("links/shared file.txt"));
                Assert.Empty(acc.GetAllPublications());
                Assert.Equal(StorageError.ErrorKind.FileNotFound, Assert.Throws<StorageError>(() => acc.Unpublish(Obj("links/shared file.txt"))).Kind);

                var stats = acc.GetAccountStatistics(None);
                Assert.Equal(_f.Server.Accounts.Quota, stats.Quota);
                Assert.Equal(_f.Server.Store.BytesUsed("u1"), stats.BytesUsed);
                Assert.True(stats.BytesUsed >= data.Length);
                acc.Delete(Obj("links/shared file.txt"), None);
            }
        }

        [Fact]
        public void ThrottledUpload_TakesTheTimeItsLimitImplies()
        {
            using (var acc = _f.Handler().Connect(ServerFixture.User, ServerFixture.Password))
            {
                const int limit = 32 * 1024, size = 4 * limit;
                acc.UploadBandwidth = limit;
                try
                {
                    var watch = Stopwatch.StartNew();
                    Put(acc, "throttled.bin", Data(size, 3));
                    // The first second's budget is spent at once, the rest at the limit.
                    Assert.True(watch.Elapsed.TotalSeconds / ((double)size / limit - 1) >= 0.8, watch.Elapsed.ToString());
                }
                finally
                {
                    acc.UploadBandwidth = 0;
                }
                acc.Delete(Obj("throttled.bin"), None);
            }
        }
    }
}

/*
 * Checks that GlobalOptions and Option write their values to the registry store under one key and
 * read them back. Secrets must not be stored as plain text, some values are clamped, and some are
 * only read. SecureString values are built and unwrapped through the Secure and Plain helpers.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Miscellaneous;
using Xunit;
using Option = Telmeria.Hubic.Sync.Option.Option;

namespace Core.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Every value these tests write or read sits under this registry directory.
        /// </summary>
        const string Key = Option.REGISTRY_DIRECTORY;

        public OptionsTests()
        {
            TestPlatform.Install();
        }

        static SecureString Secure(string s)
        {
            var secure = new SecureString();
            foreach (char c in s)
                secure.AppendChar(c);
            return secure;
        }

        static string Plain(SecureString s)
        {
            // Copies the SecureString into an unmanaged BSTR. The finally block zeroes and frees
            // that memory even if the conversion throws.
            var ptr = Marshal.SecureStringToBSTR(s);
            try { return Marshal.PtrToStringBSTR(ptr); }
            finally { Marshal.ZeroFreeBSTR(ptr); }
        }

        [Fact]
        public void GlobalOptionsAreSavedAndReadBack()
        {
            GlobalOptions options = GlobalOptions.Instance;
            Assert.False(string.IsNullOrEmpty(options.OrganizationUuid));
            // The organization UUID is stored under the OrganizationDefaults subkey rather than
            // the main key.
            Assert.Equal(options.OrganizationUuid, Registry.Import("uuid", Key + @"\OrganizationDefaults"));

            // A negative limit is stored as 0.
            options.UploadSpeedLimit = -5;
            Assert.Equal(0, options.UploadSpeedLimit);
            options.UploadSpeedLimit = 2048;
            // The limit is stored as its decimal string.
            Assert.Equal("2048", Registry.Import("UploadSpeedLimit", Key));

            options.ProxyUsername = "bob";
            options.ProxyPassword = Secure("s3cret");
            // The stored password is not the plain text it was given.
            Assert.NotEqual("s3cret", Registry.Import("ProxyPassword", Key));

            // Not persisted: read from the registry, never written to it.
            options.UpdateChannel = "http://127.0.0.1:1/feed.xml";
            // UpdateChannel is held in memory only, so the registry has no such key and Import
            // throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => Registry.Import("UpdateChannel", Key));
            Assert.Equal("https://api.storage.example", options.AccountApiUrl);

            // These values are written straight to the registry and then picked up by Load.
            // ChangeBufferSize is exported as "1" and comes back as 2.
            Registry.Export("DownloadSpeedLimit", "77", Key);
            Registry.Export("AccountApiUrl", "http://127.0.0.1:8080", Key);
            Registry.Export("ChangeBufferSize", "1", Key);
            options.Load();
            // Values that were not exported keep what earlier setters stored, and the proxy
            // password decrypts back to its plain text.
            Assert.Equal(2048, options.UploadSpeedLimit);
            Assert.Equal(77, options.DownloadSpeedLimit);
            Assert.Equal("http://127.0.0.1:8080", options.AccountApiUrl);
            Assert.Equal(2, options.ChangeBufferSize);
            Assert.Equal("bob", options.ProxyUsername);
            Assert.Equal("s3cret", Plain(options.ProxyPassword));
        }

        [Fact]
        public void CredentialsAndPauseAreSavedAndReadBack()
        {
            // Each setter persists at once: a fresh Option built afterwards reads the same values.
            var option = new Option();
            option.AccountEmail = "user@example.com";
            option.AuthToken = "refresh-token";
            option.IsConnected = true;
            option.IsPaused = true;
            // The token is kept under SecureAuthToken in a form other than plain text, and the
            // paused state is stored as "offline" = "True".
            Assert.NotEqual("refresh-token", Registry.Import("SecureAuthToken", Key));
            Assert.Equal("True", Registry.Import("offline", Key));

            var reread = new Option();
            Assert.Equal("user@example.com", reread.AccountEmail);
            Assert.Equal("refresh-token", reread.AuthToken);
            Assert.True(reread.IsConnected);
            Assert.True(reread.IsPaused);

            // Clearing the token and the pause also persists, so a third instance sees null and
            // false.
            reread.AuthToken = null;
            reread.IsPaused = false;
            var cleared = new Option();
            Assert.Null(cleared.AuthToken);
            Assert.False(cleared.IsPaused);
        }
    }
}

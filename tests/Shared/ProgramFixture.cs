/*
 * Base fixture that starts the whole program for end-to-end tests. The constructor checks that
 * HOME is the expected scratch folder, runs BeforeStart, empties HOME, adds a file logger, starts
 * the local server and points the account API URL at it, and then runs platform setup, in that
 * order. SignIn and EnsureSignedIn go through the model's login flow; Http, RemoteCall, Read and
 * Get act on the server the way another client would; WaitFor polls a condition. Dispose shuts
 * down the model before the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using Telmeria.Hubic.Sync;
using Telmeria.Hubic.Sync.Library.Interface.Constant;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.Windows;
using Telmeria.Utility;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests.Shared
{
    /// <summary>
    /// The program as it starts (application.log, WindowsPlatformManager.Setup, Model.Instance, the
    /// wizard's classic sign-in) against the local server stand-in. HOME is the scratch folder that
    /// the project's test.runsettings give the test host, emptied first.
    /// </summary>
    public abstract class ProgramFixture : IDisposable
    {
        /// <summary>
        /// The credentials the server is started with and the ones SignIn sends.
        /// </summary>
        public const string Email = "user@example.com", Password = "secret";
        /// <summary>
        /// Read once from the user profile folder, which is what the run settings point HOME to.
        /// </summary>
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public readonly string LogFile = Path.Combine(Miscellaneous.CONF_DIRECTORY, "application.log");
        public readonly HubicServer.Server Server;

        protected ProgramFixture(string home, LogLevel level)
        {
            // The engine's tasks must not post back to the test runner's context.
            SynchronizationContext.SetSynchronizationContext(null);
            // Only the last segment of the path is compared with the expected folder name.
            if (Path.GetFileName(Home) != home)
                throw new InvalidOperationException("HOME must be the scratch folder of test.runsettings, not " + Home);
            BeforeStart();
            // CreateDirectory also returns the folder when it already exists; each entry in it is
            // then deleted, folders recursively.
            foreach (var entry in Directory.CreateDirectory(Home).GetFileSystemInfos())
                if (entry is DirectoryInfo) ((DirectoryInfo)entry).Delete(true); else entry.Delete();
            Log.Main.AddLogger(level, new FileLogger(LogFile));
            Server = new HubicServer.Server(0, Email, Password).Start();
            // The API URL comes from the server that was just started, before platform setup runs.
            GlobalOptions.Instance.AccountApiUrl = Server.BaseAddress;
            WindowsPlatformManager.Setup();
        }

        /// <summary>What the project does before HOME is emptied and the program starts.</summary>
        protected virtual void BeforeStart()
        {
        }

        public Model Model { get { return Model.Instance; } }
        /// <summary>
        /// Resolves the "default" container again on every read, so it follows later LocalPath
        /// changes.
        /// </summary>
        public string Folder { get { return Model.PathController.GetSynchronizedDirByName("default").LocalPath; } }

        public static SecureString Secure(string text)
        {
            var s = new SecureString();
            foreach (char c in text)
                s.AppendChar(c);
            return s;
        }

        /// <summary>The wizard's Classic choice: sign in, default folder, FinishNewLogin.</summary>
        public bool SignIn()
        {
            // Waits on the login task; a failed login returns false before any folder is set.
            if (!Model.NewLogin(new Identifiers(Email, Secure(Password)), false).Result)
                return false;
            string folder = Model.DefaultSynchronizationFolder;
            Directory.CreateDirectory(folder);
            var dir = Model.PathController.GetSynchronizedDirByName("default");
            // The default folder is created on disk, assigned, activated and saved before
            // FinishNewLogin.
            dir.LocalPath = folder;
            dir.IsActive = true;
            dir.Save();
            Model.FinishNewLogin();
            return true;
        }

        public void EnsureSignedIn()
        {
            if (!Model.IsLogged)
                Assert.True(SignIn());
        }

        /// <summary>A request as another client makes it; null for a 404.</summary>
        public string Http(string method, string path, out WebHeaderCollection headers, string body = null, string contentType = null, params string[] extraHeaders)
        {
            // Requests go to the signed-in user's account path on the server.
            string userId = Server.Accounts.FindUser(Email).Id;
            var req = (HttpWebRequest)WebRequest.Create(Server.BaseAddress + "/v1/AUTH_" + userId + "/" + path);
            req.Method = method;
            // The token comes straight from the server's store, not from the program's session.
            req.Headers["X-Auth-Token"] = Server.Store.IssueToken(userId);
            req.ContentType = contentType;
            // extraHeaders must hold name, value pairs, taken two items at a time.
            for (int i = 0; i < extraHeaders.Length; i += 2)
                req.Headers[extraHeaders[i]] = extraHeaders[i + 1];
            if (body != null)
                using (var s = req.GetRequestStream())
                    s.Write(Encoding.UTF8.GetBytes(body), 0, Encoding.UTF8.GetByteCount(body));
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    headers = resp.Headers;
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e) when (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound)
            {
                headers = null;
                return null;
            }
        }

        /// <summary>Another client's PUT or DELETE on the "default" container.</summary>
        public void RemoteCall(string method, string name, string content = null, string contentType = null)
        {
            WebHeaderCollection h;
            // EscapeDataString also escapes slashes, so the Replace restores them and nested names
            // stay paths: "a b/c" becomes "a%20b/c".
            Http(method, "default/" + Uri.EscapeDataString(name).Replace("%2F", "/"), out h, content, contentType);
        }

        /// <summary>An object's content as a GET gives it; null when absent.</summary>
        public byte[] Read(string container, string name)
        {
            // Reads the store directly, without going through HTTP.
            return Server.Store.Read(Server.Accounts.FindUser(Email).Id, container, name);
        }

        public string Get(string container, string name)
        {
            byte[] data = Read(container, name);
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Checks the condition, then sleeps 250 ms between checks, and throws TimeoutException
            // with the given text after 90 seconds.
            for (var end = DateTime.UtcNow.AddSeconds(90); !condition(); Thread.Sleep(250))
                if (DateTime.UtcNow > end)
                    throw new TimeoutException(what);
        }

        public virtual void Dispose()
        {
            // The model is shut down while the server is still reachable.
            Model.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Ordinal order makes name prefixes such as A_, B_ and C_ decide the run order.
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}

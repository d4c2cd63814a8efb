// Stands in for the storage service the client talks to: the OAuth sign-in and account API
// (AccountService.cs), the OpenStack-Swift object store (SwiftStore.cs) and a plain static file
// host (for the update feed), all on one HttpListener bound to 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HubicServer
{
    /// <summary>
    /// Routes requests that arrive on one HttpListener. Each request is handled on its own task:
    /// the raw URL is split into path and query, and the body is read whole. The path prefix then
    /// picks the Swift store (/v1/), the account service (/oauth/, /1.0/, / and /l/) or the static
    /// folder. Each handler returns a Reply, which Send writes out, and an exception in a handler
    /// becomes a 500 that carries its message. Dispose cancels the accept loop and stops the
    /// listener.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public int Port { get; }
        public string BaseAddress => "http://127.0.0.1:" + Port;

        /// <summary>Folder served under "/" for paths the APIs do not own; null for none.</summary>
        public string StaticFolder { get; set; }

        public AccountService Accounts { get; }
        public SwiftStore Store { get; }

        /// <summary>Port 0 picks a free port.</summary>
        public Server(int port, string user, string password, string staticFolder = null)
        {
            Port = port == 0 ? FreePort() : port;
            StaticFolder = staticFolder;
            Store = new SwiftStore();
            Accounts = new AccountService(this);
            Accounts.AddUser(user, password, "", "");
            // This serves plain HTTP on the loopback address only, whereas the service it imitates
            // is reached over HTTPS.
            _listener.Prefixes.Add(BaseAddress + "/");
        }

        private static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Server Start()
        {
            _listener.Start();
            Task.Run(Loop);
            return this;
        }

        private async Task Loop()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (_stop.IsCancellationRequested)
                        return;
                    continue;
                }
                var _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            try
            {
                // The raw path keeps escaped slashes (unpublish names a path as one segment).
                string raw = req.RawUrl;
                int q = raw.IndexOf('?');
                string path = q < 0 ? raw : raw.Substring(0, q);
                var query = ParseQuery(q < 0 ? "" : raw.Substring(q + 1));
                byte[] body = ReadBody(req);
                Reply reply;
                if (path.StartsWith("/v1/"))
                    reply = Store.Handle(req.HttpMethod, path.Substring(4), query, req.Headers, body, Accounts);
                else if (path.StartsWith("/oauth/") || path.StartsWith("/1.0/") || path == "/" || path.StartsWith("/l/"))
                    reply = Accounts.Handle(req.HttpMethod, path, query, req.Headers, body);
                else
                    reply = ServeStatic(req.HttpMethod, path);
                Send(resp, req.HttpMethod, reply);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} {1}: {2}", req.HttpMethod, req.RawUrl, e);
                try
                {
                    Send(resp, req.HttpMethod, Reply.Json(500, new JObject { ["message"] = e.Message }));
                }
                catch (Exception)
                {
                }
            }
        }

        private static byte[] ReadBody(HttpListenerRequest req)
        {
            if (!req.HasEntityBody)
                return new byte[0];
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        internal static List<KeyValuePair<string, string>> ParseQuery(string query)
        {
            var ret = new List<KeyValuePair<string, string>>();
            foreach (var part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq);
                string v = eq < 0 ? "" : part.Substring(eq + 1);
                ret.Add(new KeyValuePair<string, string>(Unescape(k), Unescape(v)));
            }
            return ret;
        }

        internal static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static void Send(HttpListenerResponse resp, string method, Reply reply)
        {
            resp.StatusCode = reply.Status;
            foreach (var h in reply.Headers)
                resp.AddHeader(h.Key, h.Value);
            if (reply.ContentType != null)
                resp.ContentType = reply.ContentType;
            var body = reply.Body ?? new byte[0];
            long length = reply.ContentLength ?? body.Length;
            if (method == "HEAD")
            {
                // The length of the body a GET would give, without the body.
                resp.ContentLength64 = length;
                resp.OutputStream.Close();
                resp.Close();
                return;
            }
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.OutputStream.Close();
            resp.Close();
        }

        private Reply ServeStatic(string method, string path)
        {
            if (StaticFolder == null || (method != "GET" && method != "HEAD"))
                return Reply.Text(404, "Not found");
            var rel = Unescape(path).TrimStart('/');
            var full = Path.GetFullPath(Path.Combine(StaticFolder, rel));
            var root = Path.GetFullPath(StaticFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root) || !File.Exists(full))
                return Reply.Text(404, "Not found");
            string type;
            switch (Path.GetExtension(full).ToLowerInvariant())
            {
                case ".xml": type = "application/xml"; break;
                case ".txt": type = "text/plain"; break;
                case ".html": type = "text/html"; break;
                default: type = "application/octet-stream"; break;
            }
            return new Reply(200, File.ReadAllBytes(full), type);
        }

        public void Dispose()
        {
            _stop.Cancel();
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// One HTTP answer: status, headers, body.
    /// </summary>
    public class Reply
    {
        public int Status;
        public byte[] Body;
        public string ContentType;
        public long? ContentLength;
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        public Reply(int status, byte[] body = null, string contentType = null)
        {
            Status = status;
            Body = body;
            ContentType = contentType;
        }

        public Reply With(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public static Reply Json(int status, JToken json)
        {
            return new Reply(status, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json; charset=utf-8");
        }

        public static Reply Text(int status, string text)
        {
            return new Reply(status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");
        }
    }
}

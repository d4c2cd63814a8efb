// Stands in for the OpenStack-Swift object store of the service: an in-memory store of
// accounts, containers and objects with their metadata, speaking the Swift v1 HTTP API the client
// uses (listings with prefix/delimiter/marker/limit, container metadata, object PUT/GET/HEAD/DELETE,
// X-Copy-From, dynamic large objects through X-Object-Manifest, static large objects through
// multipart-manifest). Every answer is computed from what was stored.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HubicServer
{
    /// <summary>
    /// Keeps accounts, containers and objects in memory under one lock and answers Swift v1
    /// requests. Handle checks X-Auth-Token against the tokens IssueToken handed out, then
    /// dispatches on account, container and object to HandleAccount, HandleContainer or
    /// HandleObject. Listings go through Page, which applies prefix, delimiter, marker and limit
    /// over keys sorted ordinally. Large objects store only a manifest, and Content and ContentEtag
    /// build their bytes and etag from the segments on each read. CreateAccount must run for an id
    /// before its token is used, because lookups index _accounts directly.
    /// </summary>
    public class SwiftStore
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, SwiftAccount> _accounts = new Dictionary<string, SwiftAccount>();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();

        public class StoredObject
        {
            public byte[] Data = new byte[0];
            public string ContentType;
            public string Etag;
            public DateTime LastModified;
            public Dictionary<string, string> Meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>"container/prefix" of a dynamic large object.</summary>
            public string Manifest;
            /// <summary>Segments of a static large object: "/container/object" and size.</summary>
            public List<KeyValuePair<string, long>> Slo;
        }

        public class Container
        {
            public readonly Dictionary<string, string> Meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly SortedDictionary<string, StoredObject> Objects = new SortedDictionary<string, StoredObject>(StringComparer.Ordinal);
        }

        public class SwiftAccount
        {
            public long Quota;
            public readonly SortedDictionary<string, Container> Containers = new SortedDictionary<string, Container>(StringComparer.Ordinal);
        }

        public void CreateAccount(string id, long quota)
        {
            lock (_lock)
            {
                var acc = new SwiftAccount { Quota = quota };
                acc.Containers["default"] = new Container();
                _accounts[id] = acc;
            }
        }

        public string IssueToken(string id)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (_lock)
                _tokens[token] = id;
            return token;
        }

        public long BytesUsed(string id)
        {
            lock (_lock)
                return _accounts[id].Containers.Values.Sum(c => ContainerBytes(id, c));
        }

        /// <summary>Content of an object as a GET gives it, null when absent.</summary>
        public byte[] Read(string id, string container, string name)
        {
            lock (_lock)
            {
                var obj = Find(id, container, name);
                return obj == null ? null : Content(id, obj);
            }
        }

        public bool Exists(string id, string container, string name, bool asFolder)
        {
            lock (_lock)
            {
                Container c;
                if (!_accounts[id].Containers.TryGetValue(container, out c))
                    return false;
                return c.Objects.ContainsKey(name) || (asFolder && c.Objects.Keys.Any(k => k.StartsWith(name + "/")));
            }
        }

        private StoredObject Find(string id, string container, string name)
        {
            Container c;
            StoredObject o;
            if (!_accounts[id].Containers.TryGetValue(container, out c) || !c.Objects.TryGetValue(name, out o))
                return null;
            return o;
        }

        private StoredObject FindPath(string id, string path)
        {
            var parts = path.TrimStart('/').Split(new[] { '/' }, 2);
            return parts.Length < 2 ? null : Find(id, parts[0], parts[1]);
        }

        private static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        private IEnumerable<StoredObject> DloSegments(string id, StoredObject obj)
        {
            var parts = obj.Manifest.Split(new[] { '/' }, 2);
            Container c;
            if (!_accounts[id].Containers.TryGetValue(parts[0], out c))
                return Enumerable.Empty<StoredObject>();
            var prefix = parts.Length > 1 ? parts[1] : "";
            return c.Objects.Where(o => o.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(o => o.Value).ToList();
        }

        private IEnumerable<StoredObject> SloSegments(string id, StoredObject obj)
        {
            return obj.Slo.Select(s => FindPath(id, s.Key)).Where(o => o != null).ToList();
        }

        /// <summary>The bytes a GET returns: large objects are their segments put together.</summary>
        private byte[] Content(string id, StoredObject obj)
        {
            if (obj.Manifest != null)
                return DloSegments(id, obj).SelectMany(s => s.Data).ToArray();
            if (obj.Slo != null)
                return SloSegments(id, obj).SelectMany(s => s.Data).ToArray();
            return obj.Data;
        }

        private string ContentEtag(string id, StoredObject obj)
        {
            if (obj.Manifest != null)
                return "\"" + Md5(Encoding.ASCII.GetBytes(string.Concat(DloSegments(id, obj).Select(s => s.Etag)))) + "\"";
            if (obj.Slo != null)
                return "\"" + obj.Etag + "\"";
            return obj.Etag;
        }

        /// <summary>Bytes a listing shows: a dynamic manifest shows its own (empty) data.</summary>
        private static long ListedBytes(StoredObject obj)
        {
            return obj.Slo != null ? obj.Slo.Sum(s => s.Value) : obj.Data.LongLength;
        }

        private static long ContainerBytes(string id, Container c)
        {
            return c.Objects.Values.Sum(o => o.Data.LongLength);
        }

        private static string Rfc1123(DateTime dt)
        {
            return dt.ToString("r", CultureInfo.InvariantCulture);
        }

        private static DateTime Now()
        {
            var now = DateTime.UtcNow;
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        public Reply Handle(string method, string path, List<KeyValuePair<string, string>> query, NameValueCollection headers, byte[] body, AccountService accounts)
        {
            var parts = path.Split(new[] { '/' }, 3);
            var id = parts[0].StartsWith("AUTH_") ? parts[0].Substring(5) : null;
            lock (_lock)
            {
                string owner;
                var token = headers["X-Auth-Token"];
                if (id == null || token == null || !_tokens.TryGetValue(token, out owner) || owner != id || !_accounts.ContainsKey(id))
                    return Reply.Text(401, "Unauthorized");
                var q = query.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value);
                var container = parts.Length > 1 && parts[1] != "" ? Server.Unescape(parts[1]) : null;
                var name = parts.Length > 2 && parts[2] != "" ? Server.Unescape(parts[2]) : null;
                if (container == null)
                    return HandleAccount(method, id, q);
                if (name == null)
                    return HandleContainer(method, id, container, q, headers);
                return HandleObject(method, id, container, name, q, headers, body);
            }
        }

        private static List<JObject> Page(IEnumerable<KeyValuePair<string, JObject>> entries, Dictionary<string, string> q, out int total)
        {
            string prefix, delimiter, marker, limitStr;
            q.TryGetValue("prefix", out prefix);
            q.TryGetValue("delimiter", out delimiter);
            q.TryGetValue("marker", out marker);
            // Only prefix, delimiter, marker and limit are read here; end_marker and path, which
            // Swift listings also accept, are ignored.
            int limit = q.TryGetValue("limit", out limitStr) ? int.Parse(limitStr, CultureInfo.InvariantCulture) : 10000;
            prefix = prefix ?? "";
            var list = entries.Where(e => e.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            total = list.Count;
            var ret = new List<JObject>();
            string lastSubdir = null;
            foreach (var e in list)
            {
                string key = e.Key;
                JObject entry = e.Value;
                if (!string.IsNullOrEmpty(delimiter))
                {
                    int d = key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                    if (d >= 0)
                    {
                        key = key.Substring(0, d + delimiter.Length);
                        if (key == lastSubdir)
                            continue;
                        lastSubdir = key;
                        entry = new JObject { ["subdir"] = key };
                    }
                }
                if (marker != null && string.CompareOrdinal(key, marker) <= 0)
                    continue;
                if (ret.Count >= limit)
                    break;
                ret.Add(entry);
            }
            return ret;
        }

        private Reply Listing(List<JObject> page, Dictionary<string, string> q, string nameKey)
        {
            string format;
            if (q.TryGetValue("format", out format) && format == "json")
                return Reply.Json(200, new JArray(page));
            return Reply.Text(page.Count == 0 ? 204 : 200, string.Concat(page.Select(e => (string)(e[nameKey] ?? e["subdir"]) + "\n")));
        }

        private Reply HandleAccount(string method, string id, Dictionary<string, string> q)
        {
            var acc = _accounts[id];
            Func<Reply, Reply> withStats = r => r
                .With("X-Account-Container-Count", acc.Containers.Count.ToString(CultureInfo.InvariantCulture))
                .With("X-Account-Object-Count", acc.Containers.Values.Sum(c => c.Objects.Count).ToString(CultureInfo.InvariantCulture))
                .With("X-Account-Bytes-Used", acc.Containers.Values.Sum(c => ContainerBytes(id, c)).ToString(CultureInfo.InvariantCulture))
                .With("X-Account-Meta-Quota", acc.Quota.ToString(CultureInfo.InvariantCulture));
            switch (method)
            {
                case "HEAD":
                    return withStats(new Reply(204));
                case "GET":
                    int total;
                    var page = Page(acc.Containers.Select(c => new KeyValuePair<string, JObject>(c.Key, new JObject
                    {
                        ["name"] = c.Key,
                        ["count"] = c.Value.Objects.Count,
                        ["bytes"] = ContainerBytes(id, c.Value),
                    })), q, out total);
                    return withStats(Listing(page, q, "name"));
                // POST on the account, which Swift accepts for setting account metadata, gets 405
                // here.
                default:
                    return Reply.Text(405, "Method not allowed");
            }
        }

        private static void UpdateMeta(Dictionary<string, string> meta, NameValueCollection headers, string prefix)
        {
            foreach (var key in headers.AllKeys)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var k = key.Substring(prefix.Length);
                    var v = headers[key];
                    if (string.IsNullOrEmpty(v))
                        meta.Remove(k);
                    else
                        meta[k] = v;
                }
                var remove = "X-Remove-" + prefix.Substring(2);
                if (key.StartsWith(remove, StringComparison.OrdinalIgnoreCase))
                    meta.Remove(key.Substring(remove.Length));
            }
        }

        private Reply HandleContainer(string method, string id, string name, Dictionary<string, string> q, NameValueCollection headers)
        {
            var acc = _accounts[id];
            Container c;
            acc.Containers.TryGetValue(name, out c);
            if (method == "PUT")
            {
                bool created = c == null;
                if (created)
                    acc.Containers[name] = c = new Container();
                UpdateMeta(c.Meta, headers, "X-Container-Meta-");
                return Reply.Text(created ? 201 : 202, "");
            }
            if (c == null)
                return Reply.Text(404, "Not found");
            Func<Reply, Reply> withStats = r =>
            {
                r.With("X-Container-Object-Count", c.Objects.Count.ToString(CultureInfo.InvariantCulture))
                 .With("X-Container-Bytes-Used", ContainerBytes(id, c).ToString(CultureInfo.InvariantCulture));
                foreach (var m in c.Meta)
                    r.With("X-Container-Meta-" + m.Key, m.Value);
                return r;
            };
            switch (method)
            {
                case "POST":
                    UpdateMeta(c.Meta, headers, "X-Container-Meta-");
                    return new Reply(204);
                case "HEAD":
                    return withStats(new Reply(204));
                case "GET":
                    int total;
                    var page = Page(c.Objects.Select(o => new KeyValuePair<string, JObject>(o.Key, new JObject
                    {
                        ["name"] = o.Key,
                        ["hash"] = o.Value.Etag,
                        ["bytes"] = ListedBytes(o.Value),
                        ["content_type"] = o.Value.ContentType,
                        ["last_modified"] = o.Value.LastModified.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
                    })), q, out total);
                    return withStats(Listing(page, q, "name"));
                case "DELETE":
                    if (c.Objects.Count > 0)
                        return Reply.Text(409, "Conflict: container not empty");
                    acc.Containers.Remove(name);
                    return new Reply(204);
                default:
                    return Reply.Text(405, "Method not allowed");
            }
        }

        private Reply HandleObject(string method, string id, string container, string name, Dictionary<string, string> q, NameValueCollection headers, byte[] body)
        {
            var acc = _accounts[id];
            Container c;
            if (!acc.Containers.TryGetValue(container, out c))
                return Reply.Text(404, "Not found");
            StoredObject obj;
            c.Objects.TryGetValue(name, out obj);
            string multipartManifest;
            q.TryGetValue("multipart-manifest", out multipartManifest);
            switch (method)
            {
                case "PUT":
                    return Put(id, acc, c, name, obj, multipartManifest, headers, body);
                case "GET":
                case "HEAD":
                    if (obj == null)
                        return Reply.Text(404, "Not found");
                    if (multipartManifest == "get" && obj.Slo != null)
                        return Reply.Json(200, new JArray(obj.Slo.Select(s => new JObject
                        {
                            ["name"] = s.Key,
                            ["bytes"] = s.Value,
                            ["hash"] = FindPath(id, s.Key)?.Etag,
                            ["content_type"] = FindPath(id, s.Key)?.ContentType,
                        })));
                    var content = Content(id, obj);
                    // Range, If-Match and If-None-Match are ignored here, so the whole object
                    // always comes back with 200. Swift answers a range with 206 and a matching
                    // If-None-Match with 304.
                    var r = new Reply(200, method == "GET" ? content : null, obj.ContentType) { ContentLength = content.LongLength }
                        .With("Etag", ContentEtag(id, obj))
                        .With("Last-Modified", Rfc1123(obj.LastModified))
                        .With("X-Timestamp", ((obj.LastModified - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString("F5", CultureInfo.InvariantCulture));
                    if (obj.Manifest != null)
                        r.With("X-Object-Manifest", obj.Manifest);
                    if (obj.Slo != null)
                        r.With("X-Static-Large-Object", "True");
                    foreach (var m in obj.Meta)
                        r.With("X-Object-Meta-" + m.Key, m.Value);
                    return r;
                case "DELETE":
                    if (obj == null)
                        return Reply.Text(404, "Not found");
                    if (multipartManifest == "delete" && obj.Slo != null)
                        foreach (var s in obj.Slo)
                        {
                            var p = s.Key.TrimStart('/').Split(new[] { '/' }, 2);
                            Container sc;
                            if (p.Length == 2 && acc.Containers.TryGetValue(p[0], out sc))
                                sc.Objects.Remove(p[1]);
                        }
                    c.Objects.Remove(name);
                    return new Reply(204);
                case "POST":
                    if (obj == null)
                        return Reply.Text(404, "Not found");
                    obj.Meta.Clear();
                    UpdateMeta(obj.Meta, headers, "X-Object-Meta-");
                    return Reply.Text(202, "");
                // COPY, which Swift accepts for server-side copies, gets 405 here; only
                // X-Copy-From on a PUT copies an object.
                default:
                    return Reply.Text(405, "Method not allowed");
            }
        }

        private Reply Put(string id, SwiftAccount acc, Container c, string name, StoredObject old, string multipartManifest, NameValueCollection headers, byte[] body)
        {
            var obj = new StoredObject { LastModified = Now(), ContentType = headers["Content-Type"] };
            var copyFrom = headers["X-Copy-From"];
            if (multipartManifest == "put")
            {
                obj.Slo = new List<KeyValuePair<string, long>>();
                var etags = new StringBuilder();
                foreach (JObject seg in JArray.Parse(Encoding.UTF8.GetString(body)))
                {
                    var path = (string)seg["path"];
                    var target = FindPath(id, path);
                    var size = seg["size_bytes"];
                    var etag = (string)seg["etag"];
                    if (target == null || target.Slo != null || target.Manifest != null)
                        return Reply.Text(400, "Bad segment " + path);
                    if ((size != null && size.Type != JTokenType.Null && (long)size != target.Data.LongLength) || (etag != null && etag != target.Etag))
                        return Reply.Text(400, "Segment " + path + " does not match");
                    obj.Slo.Add(new KeyValuePair<string, long>(path, target.Data.LongLength));
                    etags.Append(target.Etag);
                }
                obj.Etag = Md5(Encoding.ASCII.GetBytes(etags.ToString()));
            }
            else if (copyFrom != null)
            {
                var source = FindPath(id, Server.Unescape(copyFrom));
                if (source == null)
                    return Reply.Text(404, "Copy source not found");
                obj.Data = Content(id, source);
                obj.ContentType = obj.ContentType ?? source.ContentType;
                foreach (var m in source.Meta)
                    obj.Meta[m.Key] = m.Value;
                obj.Etag = Md5(obj.Data);
            }
            else
            {
                obj.Data = body;
                obj.Etag = Md5(body);
                var manifest = headers["X-Object-Manifest"];
                if (manifest != null)
                    obj.Manifest = Server.Unescape(manifest);
            }
            var expected = headers["Etag"];
            if (expected != null && obj.Slo == null && expected.Trim('"') != obj.Etag)
                return Reply.Text(422, "Unprocessable Entity: ETag mismatch");
            UpdateMeta(obj.Meta, headers, "X-Object-Meta-");
            // Without a Content-Type the object gets application/octet-stream here, whereas Swift
            // first guesses the type from the extension of the object name.
            obj.ContentType = obj.ContentType ?? "application/octet-stream";
            long used = acc.Containers.Values.Sum(x => ContainerBytes(id, x)) - (old == null ? 0 : old.Data.LongLength);
            if (used + obj.Data.LongLength > acc.Quota)
                return Reply.Text(413, "Quota exceeded");
            c.Objects[name] = obj;
            return Reply.Text(201, "").With("Etag", obj.Etag).With("Last-Modified", Rfc1123(obj.LastModified));
        }
    }
}

// Stands in for the service's OAuth sign-in and account API: a plain sign-in with the configured
// user and the accounts created through it (password and refresh-token grants, bearer tokens
// checked on every call), account details, usage computed from the object store, Swift
// credentials, public links of stored objects, account creation, password recovery, terms of
// service and the greeting.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HubicServer
{
    /// <summary>
    /// Answers the account API in memory: Handle answers the status, public-link and token requests
    /// first, then the app-key calls, and looks up the bearer token in _accessTokens only for the
    /// account calls after those; users, tokens and links sit in dictionaries and lists guarded by
    /// _lock, while stored bytes and Swift tokens come from _server.Store.
    /// </summary>
    public class AccountService
    {
        private readonly Server _server;
        private readonly object _lock = new object();
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, User> _accessTokens = new Dictionary<string, User>();
        private readonly Dictionary<string, User> _refreshTokens = new Dictionary<string, User>();
        private int _nextId;

        /// <summary>Quota of every account, in bytes.</summary>
        public long Quota { get; set; } = 25L * 1024 * 1024 * 1024;

        /// <summary>Terms of service returned by /1.0/agreement.</summary>
        public string Agreement { get; set; } = "Terms of service of the local stand-in: files are kept in memory until the server stops.";

        /// <summary>Versions of the program below this one are told to upgrade.</summary>
        public Version MinimumVersion { get; set; } = new Version(0, 0);

        public class User
        {
            public string Email, Password, FirstName, LastName, Language, Id;
            public DateTime Created;
            /// <summary>Password recovery mails asked for (the stand-in sends none).</summary>
            public int RecoveryRequests;
            public readonly List<Link> Links = new List<Link>();
        }

        public class Link
        {
            public string Id, Container, Uri, Type, Mode, Comment;
            public DateTime Created, Expires;
        }

        public AccountService(Server server)
        {
            _server = server;
        }

        public User AddUser(string email, string password, string firstName, string lastName, string language = "en")
        {
            lock (_lock)
            {
                var user = new User
                {
                    Email = email, Password = password, FirstName = firstName, LastName = lastName, Language = language,
                    Id = "u" + (++_nextId).ToString(CultureInfo.InvariantCulture), Created = DateTime.UtcNow,
                };
                _users[email] = user;
                _server.Store.CreateAccount(user.Id, Quota);
                return user;
            }
        }

        public User FindUser(string email)
        {
            lock (_lock)
            {
                User u;
                return _users.TryGetValue(email, out u) ? u : null;
            }
        }

        /// <summary>Forgets every access token, as their expiry would.</summary>
        public void ExpireAccessTokens()
        {
            lock (_lock)
                _accessTokens.Clear();
        }

        private static Reply OAuthError(int status, string error, string description)
        {
            return Reply.Json(status, new JObject { ["error"] = error, ["error_description"] = description });
        }

        private static Reply ApiError(int status, string message, int code)
        {
            return Reply.Json(status, new JObject { ["message"] = message, ["code"] = code });
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static JObject ParseJson(byte[] body)
        {
            var text = Encoding.UTF8.GetString(body);
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }

        public Reply Handle(string method, string path, List<KeyValuePair<string, string>> query, NameValueCollection headers, byte[] body)
        {
            var auth = headers["Authorization"] ?? "";
            if (path == "/")
                return Reply.Json(200, new JObject { ["status"] = "up" });
            if (path.StartsWith("/l/"))
                return PublicLink(path.Substring(3));
            if (path == "/oauth/token/" || path == "/oauth/token")
            {
                if (!auth.StartsWith("Basic ") || auth.Length <= 6)
                    return OAuthError(401, "unauthorized_client", "Missing application key");
                return Token(Server.ParseQuery(Encoding.UTF8.GetString(body)).ToDictionary(p => p.Key, p => p.Value));
            }
            var call = path.Substring("/1.0/".Length);
            if (call.StartsWith("apps/") && (!auth.StartsWith("Basic ") || auth.Length <= 6))
                return OAuthError(401, "unauthorized_client", "Missing application key");
            switch (method + " " + call)
            {
                case "GET agreement":
                    return Reply.Json(200, new JObject { ["pdfUrl"] = _server.BaseAddress + "/agreement.pdf", ["agreement"] = Agreement });
                case "GET apps/greeting":
                    return Greeting(query.ToDictionary(p => p.Key, p => p.Value));
                case "POST apps/create":
                    return Create(ParseJson(body));
                case "POST apps/lostPassword":
                    var login = (string)ParseJson(body)["login"] ?? "";
                    var u = FindUser(login);
                    if (u == null)
                        return ApiError(404, "No account for " + login, 210);
                    lock (_lock)
                        u.RecoveryRequests++;
                    return Reply.Json(200, new JObject { ["login"] = u.Email });
            }
            User user;
            lock (_lock)
                if (!auth.StartsWith("Bearer ") || !_accessTokens.TryGetValue(auth.Substring(7), out user))
                    return OAuthError(401, "invalid_token", "expired");
            if (call.StartsWith("account/links/") && method == "DELETE")
                return Unpublish(user, Server.Unescape(call.Substring("account/links/".Length)));
            switch (method + " " + call)
            {
                case "GET account":
                    return Reply.Json(200, new JObject
                    {
                        ["email"] = user.Email, ["firstname"] = user.FirstName, ["lastname"] = user.LastName, ["activated"] = true,
                        ["creationDate"] = user.Created.ToString("o"), ["language"] = user.Language, ["status"] = "ok", ["offer"] = "default",
                    });
                case "GET account/usage":
                    return Reply.Json(200, new JObject { ["quota"] = Quota, ["used"] = _server.Store.BytesUsed(user.Id) });
                case "GET account/credentials":
                    return Reply.Json(200, new JObject
                    {
                        ["token"] = _server.Store.IssueToken(user.Id),
                        ["endpoint"] = _server.BaseAddress + "/v1/AUTH_" + user.Id,
                        ["expires"] = DateTime.UtcNow.AddDays(1).ToString("o"),
                    });
                case "GET account/webappToken":
                    return Reply.Json(200, new JValue(NewToken()));
                case "POST account/activate":
                    return Reply.Json(200, new JObject());
                case "GET account/getAllLinks":
                    lock (_lock)
                        return Reply.Json(200, new JArray(user.Links.Where(l => l.Expires > DateTime.UtcNow).Select(LinkJson)));
                case "POST account/links":
                    return Publish(user, ParseJson(body));
                default:
                    return ApiError(404, "Unknown call " + method + " " + call, 210);
            }
        }

        private Reply Token(Dictionary<string, string> form)
        {
            string grant;
            form.TryGetValue("grant_type", out grant);
            User user;
            string refresh;
            lock (_lock)
            {
                if (grant == "password")
                {
                    string login, password;
                    form.TryGetValue("username", out login);
                    form.TryGetValue("password", out password);
                    if (login == null || !_users.TryGetValue(login, out user) || user.Password != password)
                        return OAuthError(401, "invalid_client", "Bad username or password");
                    refresh = NewToken();
                    _refreshTokens[refresh] = user;
                }
                else if (grant == "refresh_token")
                {
                    if (!form.TryGetValue("refresh_token", out refresh) || !_refreshTokens.TryGetValue(refresh, out user))
                        return OAuthError(400, "invalid_grant", "revoked");
                }
                else
                    return OAuthError(400, "unsupported_grant_type", "Unsupported grant type " + grant);
                var access = NewToken();
                // Access tokens stay valid until ExpireAccessTokens clears them; the expires_in of
                // 21600 seconds sent below is never checked, unlike OAuth 2.0, where it gives the
                // token's lifetime.
                _accessTokens[access] = user;
                return Reply.Json(200, new JObject
                {
                    ["token_type"] = "Bearer", ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 21600,
                });
            }
        }

        private Reply Create(JObject req)
        {
            var login = (string)req["login"] ?? "";
            if (!System.Text.RegularExpressions.Regex.IsMatch(login, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return ApiError(400, "Invalid e-mail address " + login, 202);
            if (FindUser(login) != null)
                return ApiError(409, "An account already exists for " + login, 211);
            var password = (string)req["password"] ?? "";
            if (password.Length < 8)
                return ApiError(400, "Password too weak", 202);
            var u = AddUser(login, password, (string)req["firstName"], (string)req["lastName"], (string)req["lang"] ?? "en");
            return Reply.Json(201, new JObject
            {
                ["email"] = u.Email, ["firstname"] = u.FirstName, ["lastname"] = u.LastName, ["activated"] = false,
                ["creationDate"] = u.Created.ToString("o"), ["language"] = u.Language, ["status"] = "ok", ["offer"] = "default",
            });
        }

        private Reply Greeting(Dictionary<string, string> q)
        {
            string v;
            Version version;
            bool upgrade = q.TryGetValue("appversion", out v) && Version.TryParse(v, out version) && version < MinimumVersion;
            return Reply.Json(200, new JObject
            {
                ["flashMessage"] = "", ["upgradeNeeded"] = upgrade, ["upgradeLink"] = upgrade ? _server.BaseAddress + "/" : "",
                ["canContinue"] = !upgrade, ["ratingEnable"] = false, ["trackingEnable"] = false,
            });
        }

        private JObject LinkJson(Link l)
        {
            return new JObject
            {
                ["creationDate"] = l.Created.ToString("o"), ["indirectUrl"] = _server.BaseAddress + "/l/" + l.Id, ["mode"] = l.Mode,
                ["type"] = l.Type, ["container"] = l.Container, ["expirationDate"] = l.Expires.ToString("o"), ["uri"] = l.Uri,
            };
        }

        private Reply Publish(User user, JObject req)
        {
            var container = (string)req["container"] ?? "";
            var uri = (string)req["uri"] ?? "";
            var type = (string)req["type"] ?? "file";
            int days;
            if (!int.TryParse((string)req["ttl"], out days) || days <= 0)
                return ApiError(400, "Invalid ttl", 202);
            if (!_server.Store.Exists(user.Id, container, uri.TrimStart('/'), type == "dir"))
                return ApiError(404, "No such object " + container + uri, 210);
            lock (_lock)
            {
                if (user.Links.Any(l => l.Container == container && l.Uri == uri && l.Expires > DateTime.UtcNow))
                    return ApiError(409, uri + " is already published", 213);
                var now = DateTime.UtcNow;
                var link = new Link
                {
                    Id = NewToken(), Container = container, Uri = uri, Type = type, Mode = (string)req["mode"] ?? "ro",
                    Comment = (string)req["comment"], Created = now, Expires = now.AddDays(days),
                };
                user.Links.Add(link);
                return Reply.Json(200, LinkJson(link));
            }
        }

        private Reply Unpublish(User user, string uri)
        {
            lock (_lock)
            {
                int removed = user.Links.RemoveAll(l => l.Uri == uri);
                if (removed == 0)
                    return ApiError(404, uri + " is not published", 210);
                return Reply.Json(200, new JObject());
            }
        }

        /// <summary>What a public link shows: the file's current content.</summary>
        private Reply PublicLink(string id)
        {
            Link link = null;
            User owner = null;
            lock (_lock)
                foreach (var u in _users.Values)
                    foreach (var l in u.Links)
                        if (l.Id == id && l.Expires > DateTime.UtcNow)
                        {
                            link = l;
                            owner = u;
                        }
            if (link == null || link.Type != "file")
                return Reply.Text(404, "Not found");
            var data = _server.Store.Read(owner.Id, link.Container, link.Uri.TrimStart('/'));
            return data == null ? Reply.Text(404, "Not found") : new Reply(200, data, "application/octet-stream");
        }
    }
}

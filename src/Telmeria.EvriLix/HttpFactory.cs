using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;

namespace Telmeria.EvriLix
{
    /// <summary>
    /// Builds every HTTP request of the client over HttpWebRequest. Bodies go through the upload
    /// channel and responses through the download channel, so the speed limits apply to both.
    /// </summary>
    public static class HttpFactory
    {
        public enum EscapeMode
        {
            KeepSlash,
            EscapeSlash,
        }

        /// <summary>
        /// Escapes all but unreserved characters and keeps "/" (object paths).
        /// </summary>
        public const EscapeMode EscapeRegularAndSpace = EscapeMode.KeepSlash;

        /// <summary>
        /// Escapes all but unreserved characters, "/" included (a path sent as one segment).
        /// </summary>
        public const EscapeMode EscapeRegularAndSlashAndSpace = EscapeMode.EscapeSlash;

        public static readonly BandwidthThrottler UploadChannel = new BandwidthThrottler();

        public static readonly BandwidthThrottler DownloadChannel = new BandwidthThrottler();

        public static string UrlEscape(string s, EscapeMode mode)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char ch = (char)b;
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_' || ch == '.' || ch == '~'
                    || (ch == '/' && mode == EscapeMode.KeepSlash))
                    sb.Append(ch);
                else
                    sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// "k=v&amp;k2=v2", without a leading "?"; also used for form bodies.
        /// </summary>
        public static string EncodeUriQuery(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            return string.Join("&", pairs.Select(p => UrlEscape(p.Key, EscapeRegularAndSlashAndSpace) + "=" + UrlEscape(p.Value ?? string.Empty, EscapeRegularAndSlashAndSpace)));
        }

        public static void ConfigureServicePoint(Uri uri)
        {
            var sp = ServicePointManager.FindServicePoint(uri);
            sp.Expect100Continue = false;
            sp.UseNagleAlgorithm = false;
        }

        public static DateTime? TryDecodeRFC1123Date(string value, string headerNameForLog)
        {
            DateTime dt;
            if (value != null && DateTime.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
                return dt;
            Log.Main.Warn("Cannot decode {0} date: '{1}'", headerNameForLog, value);
            return null;
        }

        public static IHttpRequest Request(string method, Uri uri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken token, bool compressResponse, int timeoutSeconds = -1)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            req.AllowAutoRedirect = false;
            req.KeepAlive = true;
            if (timeoutSeconds > 0)
            {
                req.Timeout = timeoutSeconds * 1000;
                req.ReadWriteTimeout = timeoutSeconds * 1000;
            }
            if (compressResponse)
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            foreach (var h in headers ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                switch (h.Key.ToLowerInvariant())
                {
                    case "content-type": req.ContentType = h.Value; break;
                    case "content-length":
                        req.ContentLength = long.Parse(h.Value, CultureInfo.InvariantCulture);
                        // A known length lets an upload (PUT) stream out at the throttled pace
                        // instead of being buffered whole; other bodies are small and stay buffered,
                        // so they can be sent again (e.g. with a proxy's credentials after a 407).
                        req.AllowWriteStreamBuffering = method != "PUT";
                        break;
                    case "accept": req.Accept = h.Value; break;
                    case "user-agent": req.UserAgent = h.Value; break;
                    default: req.Headers.Add(h.Key, h.Value); break;
                }
            }
            // A body-less PUT or POST still announces its empty body.
            if (req.ContentLength < 0 && (method == "PUT" || method == "POST"))
                req.ContentLength = 0;
            return new HttpRequest(req, token);
        }

        public static IHttpResponse RequestResponse(string method, Uri uri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken token, bool compressResponse, int timeoutSeconds = -1)
        {
            using (var req = Request(method, uri, headers, token, compressResponse, timeoutSeconds))
                return req.GetResponse();
        }

        public static Stream AsMemoryStream(this IHttpResponse r)
        {
            var ms = new MemoryStream();
            using (var s = r.ResponseStream)
                s.CopyTo(ms);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        public static void LogError(this IHttpResponse r, string context)
        {
            string body;
            try
            {
                using (var reader = new StreamReader(r.ResponseStream))
                    body = reader.ReadToEnd();
            }
            catch (Exception e)
            {
                body = e.Message;
            }
            Log.Main.Error("HTTP error during {0}: {1} {2}\n{3}\n\n{4}", context, r.StatusCode, r.StatusDescription,
                string.Join("\n", r.Headers.Select(h => h.Key + ": " + h.Value)), body);
        }

        /// <summary>
        /// A transfer broken off while a body streams: cancelled by the caller, or cut by the
        /// network.
        /// </summary>
        internal static Exception MapTransferException(Exception e, CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return new OperationCanceledException(token);
            var we = e as WebException;
            return we != null ? MapException(we, token) : new NetworkError(NetworkError.ErrorKind.Unavailable, e.Message, null, e);
        }

        internal static Exception MapException(WebException e, CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return new OperationCanceledException(token);
            switch (e.Status)
            {
                case WebExceptionStatus.Timeout:
                    return new NetworkError(NetworkError.ErrorKind.Timeout, e.Message, null, e);
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return new NetworkError(NetworkError.ErrorKind.ProxyError, e.Message, null, e);
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ReceiveFailure:
                    return new NetworkError(NetworkError.ErrorKind.Unavailable, e.Message, null, e);
                default:
                    return new NetworkError(NetworkError.ErrorKind.Unknown, e.Message, null, e);
            }
        }

        /// <summary>
        /// Reads the body and releases the connection; the returned response keeps the status,
        /// the headers and the body, so it can be handed on without being disposed.
        /// </summary>
        internal static IHttpResponse Buffer(IHttpResponse r)
        {
            using (r)
            {
                var body = new MemoryStream();
                using (var s = r.ResponseStream)
                    s.CopyTo(body);
                body.Seek(0, SeekOrigin.Begin);
                return new BufferedResponse { StatusCode = r.StatusCode, StatusDescription = r.StatusDescription, Headers = r.Headers.ToList(), ResponseStream = body };
            }
        }

        private sealed class BufferedResponse : IHttpResponse
        {
            public int StatusCode { get; set; }
            public string StatusDescription { get; set; }
            public Stream ResponseStream { get; set; }
            public IEnumerable<KeyValuePair<string, string>> Headers { get; set; }
            public void Close() { }
            public void Dispose() { }
        }

        private sealed class HttpRequest : IHttpRequest
        {
            private readonly HttpWebRequest _req;
            private readonly CancellationToken _token;
            private readonly CancellationTokenRegistration _registration;
            private Stream _body;

            public HttpRequest(HttpWebRequest req, CancellationToken token)
            {
                _req = req;
                _token = token;
                _registration = token.Register(req.Abort);
            }

            public Stream GetRequestStream()
            {
                try
                {
                    _body = new ThrottledStream(_req.GetRequestStream(), UploadChannel);
                    return _body;
                }
                catch (WebException e)
                {
                    throw MapException(e, _token);
                }
            }

            public IHttpResponse GetResponse()
            {
                _token.ThrowIfCancellationRequested();
                try
                {
                    if (_body != null)
                        _body.Dispose();
                    return new HttpResponse((HttpWebResponse)_req.GetResponse());
                }
                catch (WebException e)
                {
                    // Every HTTP status is handed back as a response; only transport failures
                    // become errors.
                    var resp = e.Response as HttpWebResponse;
                    if (resp != null)
                        return new HttpResponse(resp);
                    throw MapException(e, _token);
                }
                catch (IOException e)
                {
                    if (_token.IsCancellationRequested)
                        throw new OperationCanceledException(_token);
                    throw new NetworkError(NetworkError.ErrorKind.Unavailable, e.Message, null, e);
                }
            }

            public void Dispose()
            {
                if (_body != null)
                    _body.Dispose();
                _registration.Dispose();
            }
        }

        private sealed class HttpResponse : IHttpResponse
        {
            private readonly HttpWebResponse _resp;
            private Stream _stream;

            public HttpResponse(HttpWebResponse resp)
            {
                _resp = resp;
                var list = new List<KeyValuePair<string, string>>();
                for (int i = 0; i < resp.Headers.Count; ++i)
                    list.Add(new KeyValuePair<string, string>(resp.Headers.GetKey(i), resp.Headers.Get(i)));
                Headers = list;
            }

            public int StatusCode => (int)_resp.StatusCode;

            public string StatusDescription => _resp.StatusDescription;

            public Stream ResponseStream => _stream ?? (_stream = new ThrottledStream(_resp.GetResponseStream(), DownloadChannel));

            public IEnumerable<KeyValuePair<string, string>> Headers { get; }

            public void Close()
            {
                Dispose();
            }

            public void Dispose()
            {
                if (_stream != null)
                    _stream.Dispose();
                _resp.Close();
            }
        }
    }
}

/*
 * Sends authenticated requests to a Swift storage endpoint and checks listing replies. Each
 * request is built from the shared credentials holder's current endpoint and token. A refresh made
 * through one client therefore changes the requests of every client sharing that holder.
 * RequestResponse wraps Request in a loop that renews credentials after a 401.
 * CheckListingResponse then validates a listing reply, and the caller owns the response only when
 * no exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Utility;

namespace Telmeria.EvriLix.Swift
{
    class SwiftClient
    {
        public readonly SwiftCredentialsHolder Credentials;
        public readonly CancellationToken CancelToken;

        public SwiftClient(SwiftCredentialsHolder credentials, CancellationToken cancelToken)
        {
            Credentials = credentials;
            CancelToken = cancelToken;
        }

        /// <summary>
        /// The resource is escaped and appended after a slash to the endpoint's existing path, and
        /// a non-null query replaces any query the endpoint had. The auth token is read from the
        /// holder at call time and added after the caller's headers.
        /// </summary>
        public IHttpRequest Request(string method, string resource, IEnumerable<KeyValuePair<string, string>> query = null,
            IEnumerable<KeyValuePair<string, string>> headers = null, bool compressResponse = false)
        {
            var urlBuilder = new UriBuilder(Credentials.Endpoint);
            if (!string.IsNullOrEmpty(resource))
            {
                urlBuilder.Path += '/' + HttpFactory.UrlEscape(resource, HttpFactory.EscapeRegularAndSpace);
            }
            if (query != null)
            {
                urlBuilder.Query = HttpFactory.EncodeUriQuery(query);
            }
            var headersArray = new[]
            {
                new KeyValuePair<string, string>("X-Auth-Token", Credentials.Token)
            };
            headers = headers == null ? headersArray : headers.Concat(headersArray);
            return HttpFactory.Request(method, urlBuilder.Uri, headers, CancelToken, compressResponse, -1);
        }

        public IHttpResponse RequestResponse(string method, string resource, IEnumerable<KeyValuePair<string, string>> query = null,
            IEnumerable<KeyValuePair<string, string>> headers = null, bool compressResponse = false)
        {
            IHttpResponse resp = null;
            // Up to five attempts; each 401 renews the credentials before the next try, and only
            // the last 401 is handed back undisposed.
            for (int i = 0; i < SwiftConstants.TOKEN_EXPIRED_RETRIES; i++)
            {
                // The request is rebuilt on every attempt so that a token renewed after the
                // previous attempt is the one sent.
                using (IHttpRequest req = Request(method, resource, query, headers, compressResponse))
                {
                    // The earlier 401 response is disposed only now, once the next request has
                    // been created.
                    resp?.Dispose();
                    resp = req.GetResponse();
                    if (resp.StatusCode != (int)HttpStatusCode.Unauthorized) return resp;
                    Log.Main.Info("Got a unauthorized error, refresh Swift credentials and retry...");
                    Credentials.RefreshCredentials();
                }
            }
            return resp;
        }

        /// <summary>
        /// Throws StorageError and disposes the response for a 404, for any status other than 200
        /// or 204, and for a 200 or 204 that lacks the object-count header of the account or the
        /// container, chosen by isAccount.
        /// </summary>
        public static IHttpResponse CheckListingResponse(IHttpResponse resp, bool isAccount = false)
        {
            switch (resp.StatusCode)
            {
                case (int)HttpStatusCode.OK:
                case (int)HttpStatusCode.NoContent:
                    if (!resp.Headers.HasHeader(isAccount
                            ? "X-Account-Object-Count"
                            : "X-Container-Object-Count"))
                    {
                        resp.Dispose();
                        throw new StorageError(StorageError.ErrorKind.Unknown, "Wrong HTTP response. (0x00)");
                    }
                    return resp;
                case (int)HttpStatusCode.NotFound:
                    resp.Dispose();
                    throw new StorageError(StorageError.ErrorKind.FileNotFound);
                default:
                    resp.LogError("container listing");
                    resp.Dispose();
                    throw new StorageError(StorageError.ErrorKind.Unknown,
                        $"Got unexpected HTTP status: {resp.StatusCode}");
            }
        }

        public void RefreshCredentials()
        {
            Credentials.RefreshCredentials();
        }
    }
}

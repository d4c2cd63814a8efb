/*
 * Keeps an OAuth session against a versioned REST API and turns its replies into typed results or
 * exceptions. Login and RenewToken post a form-encoded grant to /oauth/token/ with the application
 * key as Basic auth, store the token and email, then call CheckAccount, which reads the account
 * through CallApi and compares emails. CallApi sends the stored token, and on an OAuth error it
 * renews the token and retries. Every call goes through InternalCallApi, which encodes the body,
 * sends it, passes the response to CheckError and deserializes JSON. Login or RenewToken must
 * succeed before CallApi, because until then the token's fields are null.
 */
namespace EvriLix.API
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Telmeria.API.Account;
    using Telmeria.API.Hubic;
    using Telmeria.API.OAuth;
    using Telmeria.EvriLix;
    using Telmeria.Hubic.Interface;
    using Telmeria.Hubic.Interface.Exceptions;
    using Telmeria.Hubic.Sync;
    using Telmeria.Utility;

    internal class OAuth
    {
        /// <summary>
        /// Carries a StringEnumConverter, so enums are written and read as their names rather than
        /// as numbers.
        /// </summary>
        private readonly JsonSerializer _serializer;
        private readonly string _applicationKey;
        private readonly string _apiBase;
        /// <summary>
        /// Set only after a token grant succeeds; CheckAccount compares against it, and CallApi
        /// reuses it when renewing.
        /// </summary>
        private string _currentEmail;
        /// <summary>
        /// A struct, so before any grant it holds default values with null strings.
        /// </summary>
        private Token _currentToken;

        /// <summary>
        /// Exposed so the caller can store it and later pass it to RenewToken to resume the session
        /// without a password.
        /// </summary>
        public string RefreshToken { get { return this._currentToken.RefreshToken; } }

        /// <summary>
        /// Raised just before a LoginException with LOGIN_REVOKED, when the server reports the
        /// token or grant as revoked or deleted.
        /// </summary>
        public event EventHandler OnDisconnected;

        public OAuth(string applicationKey, string apiBase)
        {
            this._applicationKey = applicationKey;
            this._apiBase = apiBase.TrimEnd('/');
            this._serializer = new JsonSerializer();
            this._serializer.Converters.Add(new StringEnumConverter());
        }

        public Account Login(string username, string password)
        {
            var headers = new[]
            {
                new KeyValuePair<string, string>("Authorization", "Basic " + this._applicationKey),
            };

            // Anonymous object whose property names become the form fields, read by reflection in
            // the UrlEncoded branch of InternalCallApi.
            var body = new
            {
                grant_type = "password",
                scope = "usage.r,account.r,getAllLinks.r,credentials.r,links.rwd,webappToken.r,activate.w",
                username,
                password
            };

            try
            {
                // The token is stored before the account check, so if CheckAccount throws, the new
                // token remains in place.
                this._currentToken = this.InternalCallApi<Token>("POST", new Uri(this._apiBase + "/oauth/token/"), headers, body, BodyEncoding.UrlEncoded, CancellationToken.None);
            }
            catch (OAuthError e)
            {
                // Only OAuth errors are translated here; APIException and NetworkError from
                // CheckError pass through unchanged.
                switch (e.Error)
                {
                    case ErrorDescriptionEnum.invalid_client:
                        // The expired-password case is detected from the description text,
                        // compared without regard to case.
                        if (e.ErrorDescription.Equals("Password expired", StringComparison.InvariantCultureIgnoreCase))
                        {
                            throw new LoginException(e.Message, Translations.EXPIRED_IDENTIFIERS, e);
                        }
                        else
                        {
                            throw new LoginException(e.Message, Translations.BAD_IDENTIFIERS, e);
                        }
                    case ErrorDescriptionEnum.unauthorized_client:
                        throw new LoginException(e.Message, Translations.VERSION_ERROR, e);
                    // Any other OAuth error is rethrown with its original stack.
                    default:
                        throw;
                }
            }

            // Must be set before CheckAccount, which compares the account email against it.
            this._currentEmail = username;

            return this.CheckAccount();
        }

        public Account RenewToken(string username, string refreshToken)
        {
            var headers = new[]
            {
                new KeyValuePair<string, string>("Authorization", "Basic " + this._applicationKey),
            };

            var body = new
            {
                grant_type = "refresh_token",
                refresh_token = refreshToken
            };

            try
            {
                var newToken = this.InternalCallApi<Token>("POST", new Uri(this._apiBase + "/oauth/token/"), headers, body, BodyEncoding.UrlEncoded, CancellationToken.None);

                // A refresh token returned with the new access token replaces the one passed in.
                this._currentToken = new Token(
                    newToken.TokenType,
                    newToken.AccessToken,
                    newToken.RefreshToken ?? refreshToken,
                    newToken.ExpiresIn);

                this._currentEmail = username;

                return this.CheckAccount();
            }
            catch (OAuthError e)
            {
                // Renewal uses invalid_grant where CallApi checks invalid_token, because a
                // rejected refresh token is reported as a grant error.
                if (e.Error == ErrorDescriptionEnum.invalid_grant
                    && (e.ErrorDescription == "revoked" || e.ErrorDescription == "deleted"))
                {
                    if (this.OnDisconnected != null)
                    {
                        this.OnDisconnected(this, new EventArgs());
                    }
                    throw new LoginException("the refresh token is not valid anymore.", Translations.LOGIN_REVOKED, e);
                }
                else
                {
                    throw;
                }
            }
        }

        public T CallApi<T>(string method, string path)
        {
            return this.CallApi<T>(method, path, null);
        }

        public T CallApi<T>(string method, string path, object body)
        {
            Uri target = GetUriForCall(path);

            // i counts failed attempts; the loop ends only by returning a result or by throwing.
            for (int i = 0; ; ++i)
            {
                // Rebuilt on every pass so a retry sends the access token stored by the renewal
                // below.
                var headers = new[]
                {
                    new KeyValuePair<string, string>("Authorization",
                        $"{this._currentToken.TokenType} {this._currentToken.AccessToken}"),
                };

                try
                {
                    // A body sent with GET is moved into the query string; for any other method it
                    // is sent as JSON.
                    return body == null
                        ? this.InternalCallApi<T>(method, target, headers, CancellationToken.None)
                        : this.InternalCallApi<T>(method, target, headers, body,
                            method == "GET" ? BodyEncoding.UriQuery : BodyEncoding.Json,
                            CancellationToken.None);
                }
                catch (OAuthError e)
                {
                    if (e.Error == ErrorDescriptionEnum.invalid_token
                        && (e.ErrorDescription == "revoked" || e.ErrorDescription == "deleted"))
                    {
                        if (this.OnDisconnected != null)
                        {
                            this.OnDisconnected(this, new EventArgs());
                        }
                        throw new LoginException("the refresh token is not valid anymore.", Translations.LOGIN_REVOKED,
                            e);
                    }

                    // The check runs after a failure, so attempts 0 to 5 make six calls with five
                    // renewals in between before the sixth error is rethrown.
                    if (i >= 5)
                    {
                        throw;
                    }

                    Log.Main.Debug("Token expired, refresh it.");
                    // RenewToken replaces _currentToken and then calls CheckAccount, which calls
                    // CallApi again, so a renewal can nest another retry loop; its exceptions
                    // leave CallApi directly.
                    this.RenewToken(this._currentEmail, this._currentToken.RefreshToken);
                }
            }
        }

        /// <summary>
        /// Sends the application key as Basic auth, or no Authorization header when authenticate is
        /// false; unlike CallApi, it never renews or retries.
        /// </summary>
        public T CallAnonymousApi<T>(string method, string path, object body, bool authenticate = true)
        {
            Uri target = GetUriForCall(path);

            var headers = authenticate ? new[]
            {
                new KeyValuePair<string, string>("Authorization",
                    $"Basic {this._applicationKey}"),
            } : new KeyValuePair<string, string>[0];

            return body == null
                ? this.InternalCallApi<T>(method, target, headers, CancellationToken.None)
                : this.InternalCallApi<T>(method, target, headers, body,
                    method == "GET" ? BodyEncoding.UriQuery : BodyEncoding.Json,
                    CancellationToken.None);
        }

        public T CallAnonymousApi<T>(string method, string path, bool authenticate = true)
        {
            return this.CallAnonymousApi<T>(method, path, null, authenticate);
        }

        /// <summary>
        /// The emails are compared case-insensitively; a mismatch is treated as a service failure
        /// rather than as bad credentials.
        /// </summary>
        private Account CheckAccount()
        {
            Account account = this.CallApi<Account>("GET", "account");

            if (StringComparer.InvariantCultureIgnoreCase.Compare(account.Email, this._currentEmail) != 0)
            {
                Log.Main.Error("Unexpected login error.");
                throw new LoginException("Unexpected login error.", Translations.SERVICE_UNAVAILABLE, null);
            }

            return account;
        }

        // See : http://www.mono-project.com/docs/faq/known-issues/urifuncconfusion/
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        private Uri GetUriForCall(string path)
        {
            var target = new Uri(string.Format("{0}/{1}/{2}", this._apiBase, "1.0", path));

            // On Mono only, a path containing "%2f" has the private path field of Uri overwritten
            // by reflection with "/1.0/" plus the path as given.
            if (IsMono && path.Contains("%2f"))
            {
                // Systematically use the unescaped version of URI to avoid bad functionning on mono
                // https://stackoverflow.com/questions/13935995/mono-httpwebrequest-url-encoding-character-issue
                try
                {
                    var field = typeof(Uri).GetField("path", BindingFlags.Instance | BindingFlags.NonPublic);

                    field.SetValue(target, string.Format("/{0}/{1}", "1.0", path));

                }
                catch (Exception e)
                {
                    // If the reflection fails, the error is logged and the Uri is returned as
                    // built.
                    Log.Main.Error("Cannot re-escape unescaped path {0}: {1}", path, e);
                }
            }
            return target;
        }

        /// <summary>
        /// Picks how InternalCallApi sends a body: appended to the URL, as a form, or as JSON.
        /// </summary>
        private enum BodyEncoding
        {
            UriQuery,
            UrlEncoded,
            Json,
        }

        /// <summary>
        /// Private, so it never leaves this class unless a caller lets it propagate; Login,
        /// RenewToken and CallApi translate some cases into LoginException.
        /// </summary>
        private class OAuthError : Exception
        {
            public readonly int HttpStatus;
            public readonly ErrorDescriptionEnum Error;
            public readonly string ErrorDescription;

            public OAuthError(int httpStatus, ErrorDescriptionEnum error, string errorDescription)
                : base($"{errorDescription} [{httpStatus}:{error}]")
            {
                this.HttpStatus = httpStatus;
                this.Error = error;
                this.ErrorDescription = errorDescription;
            }
        }

        /// <summary>
        /// Returns only for a 2xx reply with a JSON content type, and throws for every other reply.
        /// The status is grouped by integer division, so 204 gives 2 and 503 gives 5.
        /// </summary>
        private void CheckError(string method, Uri path, IHttpResponse resp)
        {

            int responseClass = resp.StatusCode / 100;
            if (responseClass == 2)
            {
                // Check the response type
                if (!SwiftUtils.GetHeaderOrDefault(resp.Headers, "Content-Type").StartsWith("application/json"))
                {
                    Log.Main.Error("Got server error {0} {1}: reponse {2}, expected JSON, got {3}",
                        method, path, resp.StatusCode, SwiftUtils.GetHeaderOrDefault(resp.Headers, "Content-Type"));
                    throw new NetworkError(NetworkError.ErrorKind.Unknown, "Unexpected server response (not json).", Translations.SERVICE_UNAVAILABLE);
                }
                return;
            }
            else if (responseClass == 5)
            {
                // 5xy are *not* API errors.
                using (var respStream = new StreamReader(resp.ResponseStream))
                {
                    Log.Main.Error("Got server error {0} {1}:\n{2} {3}\n{4}\n\n{5}",
                        method, path, resp.StatusCode, resp.StatusDescription,
                        string.Join("\n", resp.Headers.Select(h => $"{h.Key}: {h.Value}")),
                        respStream.ReadToEnd());
                    // The body is logged in full before the throw, since 5xx bodies are not parsed
                    // as API errors.
                    throw new NetworkError(NetworkError.ErrorKind.Unavailable, resp.StatusDescription, Translations.SERVICE_UNAVAILABLE);
                }
            }
            // if an error response, see if we can deserialize the returned error (if any).
            else if (SwiftUtils.GetHeaderOrDefault(resp.Headers, "Content-Type").StartsWith("application/json")
                || resp.StatusCode == (int)HttpStatusCode.Unauthorized
                || resp.StatusCode == (int)HttpStatusCode.Forbidden)
            {
                using (var reader = new JsonTextReader(new StreamReader(resp.ResponseStream)))
                {
                    var errorMsg = this._serializer.Deserialize<Dictionary<string, string>>(reader);

                    if (errorMsg.ContainsKey("error_description"))
                    {
                        try
                        {
                            // The catch below only sees Enum.Parse failures, because OAuthError is
                            // not an ArgumentException; the error name is matched without regard
                            // to case.
                            throw new OAuthError(resp.StatusCode, (ErrorDescriptionEnum)Enum.Parse(typeof(ErrorDescriptionEnum), errorMsg["error"], true), errorMsg["error_description"]);
                        }
                        catch (ArgumentException)
                        {
                            Log.Main.Error("Got invalid OAuth error code for {0}: {1}",
                                path, errorMsg["error"]);
                            // An unknown error name is reported as server_error but keeps the
                            // server's description.
                            throw new OAuthError(resp.StatusCode,
                                ErrorDescriptionEnum.server_error, errorMsg["error_description"]);
                        }
                    }

                    // A body with error_description never reaches here, since that branch always
                    // throws.
                    if (errorMsg.ContainsKey("message"))
                    {
                        string code = null;
                        // -1 stands for "no usable code"; for example, "code":"abc" or a number
                        // absent from ErrorCode leaves it at -1.
                        ErrorCode errcode = unchecked((ErrorCode)(-1));
                        if (errorMsg.TryGetValue("code", out code))
                        {
                            int errcodeint;
                            if (int.TryParse(code, out errcodeint) && Enum.IsDefined(typeof(ErrorCode), errcodeint))
                            {
                                errcode = (ErrorCode)errcodeint;
                            }
                        }
                        throw new APIException(errorMsg["message"], resp.StatusCode, errcode);
                    }
                }
            }

            // Reached when the error body is not JSON, or has neither error_description nor
            // message.
            Log.Main.Error("Unexpected server response {0} {1}:\n{2} {3}\n{4}",
                method, path, resp.StatusCode, resp.StatusDescription,
                string.Join("\n", resp.Headers.Select(h => $"{h.Key}: {h.Value}")));
            throw new NetworkError(NetworkError.ErrorKind.Unknown, "Unexpected server response", null);
        }

        /// <summary>
        /// Sends a request without a body; CheckError must run before deserializing so that error
        /// replies become exceptions rather than parsed values.
        /// </summary>
        private T InternalCallApi<T>(string method, Uri target,
            IEnumerable<KeyValuePair<string, string>> headers, CancellationToken token)
        {
            using (IHttpResponse resp = HttpFactory.RequestResponse(method, target,
                headers, token, false))
            {
                this.CheckError(method, target, resp);
                using (var reader = new JsonTextReader(new StreamReader(resp.ResponseStream)))
                {
                    return this._serializer.Deserialize<T>(reader);
                }
            }
        }

        /// <summary>
        /// Encodes the body into a memory stream first, so Content-Length is known before the
        /// request is opened.
        /// </summary>
        private T InternalCallApi<T>(string method, Uri target,
            IEnumerable<KeyValuePair<string, string>> headers, object bodyParams, BodyEncoding encoding, CancellationToken token)
        {
            // Generate body
            using (var bodyTempStream = new MemoryStream())
            {
                string contentType = null;
                switch (encoding)
                {
                    case BodyEncoding.UriQuery:
                        // Null property values are sent as empty strings.
                        var queryParams = bodyParams.GetType().GetProperties()
                            .Select(p => new KeyValuePair<string, string>(p.Name, (p.GetValue(bodyParams, null) ?? string.Empty).ToString()));
                        // The parameters go into the URL and the bodyless overload sends the
                        // request; for example, a body { a = 1 } turns target into target?a=1.
                        return this.InternalCallApi<T>(method, new Uri(target + "?" + HttpFactory.EncodeUriQuery(queryParams)), headers, token);
                    case BodyEncoding.UrlEncoded:
                        // Generate the body when needed
                        contentType = "application/x-www-form-urlencoded";
                        var formParams = bodyParams.GetType().GetProperties()
                            .Select(p => new KeyValuePair<string, string>(p.Name, (p.GetValue(bodyParams, null) ?? string.Empty).ToString()));
                        var bodyTempWriter = new StreamWriter(bodyTempStream);
                        bodyTempWriter.Write(HttpFactory.EncodeUriQuery(formParams));
                        // The writers are flushed instead of disposed, because disposing them
                        // would close bodyTempStream before it is copied.
                        bodyTempWriter.Flush();
                        break;
                    case BodyEncoding.Json:
                        contentType = "application/json";
                        var bodyJsonWriter = new JsonTextWriter(new StreamWriter(bodyTempStream));
                        this._serializer.Serialize(bodyJsonWriter, bodyParams);
                        bodyJsonWriter.Flush();
                        break;
                }

                // Get the data
                headers = headers.Concat(new[]
                    {
                        new KeyValuePair<string, string>("Content-Type", contentType),
                        new KeyValuePair<string, string>("Content-Length", bodyTempStream.Length.ToString()),
                    });

                // Seek to the beginning of the data
                bodyTempStream.Seek(0, SeekOrigin.Begin);

                using (IHttpRequest req = HttpFactory.Request(method, target, headers, token, false))
                {
                    using (Stream s = req.GetRequestStream())
                    {
                        bodyTempStream.CopyTo(s);
                    }

                    using (IHttpResponse resp = req.GetResponse())
                    {
                        // Error replies throw here before the body is read as T.
                        this.CheckError(method, target, resp);

                        using (var reader = new JsonTextReader(new StreamReader(resp.ResponseStream)))
                        {
                            return this._serializer.Deserialize<T>(reader);
                        }
                    }
                }
            }
        }
    }
}

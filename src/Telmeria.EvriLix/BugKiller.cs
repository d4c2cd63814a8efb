/*
 * Sends pings and error reports to a reporting service as form-encoded POSTs. Ping and Report each
 * build field pairs and pass them to CallBK, which sends the request, drains the reply, and logs
 * and swallows any failure, so neither caller sees an exception from the send. Report also keeps
 * per-instance state under a lock so that each reference is sent at most once.
 */
namespace Telmeria.EvriLix
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using Swift;
    using Utility;

    internal class BugKiller
    {
        /// <summary>
        /// Guards both _reportedReferences and _reportInProgress; Report holds it for the whole
        /// send, so concurrent reports run one at a time.
        /// </summary>
        private object _reportLock = new object();
        private readonly ISet<string> _reportedReferences = new HashSet<string>();
        private bool _reportInProgress;

        /// <summary>
        /// The entry point is appended to the base address, so "p" and "r" select the ping and
        /// report endpoints.
        /// </summary>
        private void CallBK(string entryPoint, IEnumerable<KeyValuePair<string, string>> payload)
        {
            // Perform the api call
            var target = new Uri("https://reports.example:9000/" + entryPoint);

            // Generate the body
            byte[] body = Encoding.UTF8.GetBytes(HttpFactory.EncodeUriQuery(payload));

            // Content-Length is the byte count of the UTF-8 body, not the character count of the
            // query string.
            KeyValuePair<string, string>[] headers = {
                new KeyValuePair<string, string>("Content-Type", "application/x-www-form-urlencoded"),
                new KeyValuePair<string, string>("Content-Length", body.Length.ToString()),
            };

            try
            {
                // Seconds of a two-second TimeSpan, so the value passed as the request timeout is
                // 2.
                int timeout = (new TimeSpan(0, 0, 2)).Seconds;
                using (IHttpRequest req = HttpFactory.Request("POST", target, headers, CancellationToken.None, false, timeout))
                {
                    using (var s = req.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                    }

                    using (IHttpResponse resp = req.GetResponse())
                    {
                        // The response body is read in 4096-byte chunks and discarded until the
                        // stream ends.
                        byte[] buf = new byte[0x1000];
                        using (var rs = resp.ResponseStream)
                        {
                            while (rs.Read(buf, 0, buf.Length) > 0)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from building, sending or reading the request ends here and is
                // only logged at debug level.
                Log.Main.Debug("Got error: {0}", e);
            }
        }

        internal void Ping(string applicationName, string applicationVersion, string type, string osName,
            string osVersion, string lang)
        {
            this.CallBK("p", new[]
            {
                new KeyValuePair<string, string>("applicationName", applicationName),
                new KeyValuePair<string, string>("applicationVersion", applicationVersion),
                new KeyValuePair<string, string>("type", type),
                new KeyValuePair<string, string>("osName", osName),
                new KeyValuePair<string, string>("osVersion", osVersion),
                new KeyValuePair<string, string>("lang", lang),
            });
        }

        internal void Report(string platform, string customerUuid, string nichandle, string account, string applicationName, string applicationVersion, string session, string reference, string reportType,
            string report, string customerComment)
        {
            lock (this._reportLock)
            {
                // A reference is sent at most once per instance.
                if (this._reportedReferences.Contains(reference)
                    || this._reportInProgress)
                {
                    return;
                }

                this._reportInProgress = true;
                // The reference is recorded before the send, so a reference whose send fails is
                // never sent again by this instance.
                this._reportedReferences.Add(reference);

                // reportDate is the current UTC time as whole milliseconds since
                // SwiftConstants.EPOCH; the platform value goes out under the field name
                // plateform.
                this.CallBK("r", new[]
                {
                    new KeyValuePair<string, string>("plateform", platform),
                    new KeyValuePair<string, string>("applicationName", applicationName),
                    new KeyValuePair<string, string>("applicationVersion", applicationVersion),
                    new KeyValuePair<string, string>("customerUuid", customerUuid),
                    new KeyValuePair<string, string>("account", account),
                    new KeyValuePair<string, string>("nichandle", nichandle),
                    new KeyValuePair<string, string>("session", session),
                    new KeyValuePair<string, string>("reference", reference),
                    new KeyValuePair<string, string>("reportType", reportType),
                    new KeyValuePair<string, string>("report", report),
                    new KeyValuePair<string, string>("customerComment", customerComment),
                    new KeyValuePair<string, string>("reportDate", ((long)(DateTime.UtcNow - SwiftConstants.EPOCH).TotalMilliseconds).ToString()),
                });
                // CallBK swallows its errors, so the flag is always cleared for the next report.
                this._reportInProgress = false;
            }
        }
    }
}
